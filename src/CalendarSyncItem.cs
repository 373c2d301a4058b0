/*
 * Pairs a server calendar item with its header during sync. Id returns the stored Guid until
 * calendarLong is set, and after that returns the calendar's own Id.
 */
using System;

using PELDEBEX.ServerCluster.Calendar;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Outlook.Sync
{
    public class CalendarSyncItem : OutlookSyncEntity
    {
        private Guid m_id;
        public override string DisplayTitle
        {
            get { return (calendarLong == null) ? null : calendarLong.Calendar.Subject; }
        }

        public CalendarLong calendarLong { get; set; }
        public CalendarHeaderLong calendarHeader { get; set; }

        public Guid Id
        {
            get { return (calendarLong == null) ? m_id : calendarLong.Calendar.Id; }
            set { m_id = value; }
        }
    }
}
