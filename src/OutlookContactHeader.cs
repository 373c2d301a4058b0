/*
 * Describes an Outlook contact for sync by its names and email addresses, and derives extra
 * matching keys from them.
 */
using System;
using System.Collections.Generic;

using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Outlook.Sync
{
    public class OutlookContactHeader : OutlookSyncHeader
    {
        public OutlookContactHeader()
        {
            EmailAddresses = new List<string>();
        }

        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MiddleName { get; set; }
        public IList<string> EmailAddresses { get; set; }

        /// <summary>
        /// One key joins the trimmed first, last and middle names as "First|Last|Middle" when any
        /// name is set, with an empty part left empty, so " Ann " and "Lee" give "Ann|Lee|". Each
        /// non-empty email is added lowercased and trimmed.
        /// </summary>
        protected override IList<string> GetAdditionalKeys()
        {
            List<string> keysAdditional = new List<string>();
            if (!String.IsNullOrEmpty(this.FirstName) ||
                !String.IsNullOrEmpty(this.MiddleName) ||
                !String.IsNullOrEmpty(this.LastName))
                keysAdditional.Add(String.Format("{0}|{1}|{2}", (String.IsNullOrEmpty(this.FirstName) ? null : this.FirstName.Trim()),
                    (String.IsNullOrEmpty(this.LastName) ? null : this.LastName.Trim()),
                    (String.IsNullOrEmpty(this.MiddleName) ? null : this.MiddleName.Trim())));
            if (this.EmailAddresses != null)
            {
                foreach (string email in this.EmailAddresses)
                {
                    if (!String.IsNullOrEmpty(email))
                        keysAdditional.Add(email.ToLower().Trim());
                }
            }
            return keysAdditional;
        }
    }
}
