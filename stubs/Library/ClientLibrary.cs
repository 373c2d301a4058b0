// Stand-in for the maker's PELDEBEX.Library.ClientLibrary helper library: phone number parsing (see README).
using System.Text.RegularExpressions;

namespace PELDEBEX.Library.ClientLibrary
{
    public static class PhoneNumber
    {
        // "+CC (AREA) NUMBER xEXT", each part optional; anything else is taken as the number.
        private static readonly Regex m_format = new Regex(
            @"^(?:\+(?<cc>\d+)\s*)?(?:\((?<area>[^)]*)\)\s*)?(?<num>.*?)(?:(?<=^|\s)[xX]\s*(?<ext>\d+))?$",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);

        public static global::PELDEBEX.ServerCluster.Property.PhoneNumber ParsePhoneNumber(string raw)
        {
            global::PELDEBEX.ServerCluster.Property.PhoneNumber result = new global::PELDEBEX.ServerCluster.Property.PhoneNumber();
            string text = raw == null ? string.Empty : raw.Trim();
            Match match = m_format.Match(text);
            if (!match.Success)
            {
                result.Number = text.Length == 0 ? null : text;
                return result;
            }
            result.CountryCode = Part(match, "cc");
            result.AreaCode = Part(match, "area");
            result.Number = Part(match, "num");
            result.Extension = Part(match, "ext");
            return result;
        }

        // An absent or empty part is null.
        private static string Part(Match match, string name)
        {
            Group group = match.Groups[name];
            if (!group.Success)
            {
                return null;
            }
            string value = group.Value.Trim();
            return value.Length == 0 ? null : value;
        }
    }
}
