// Stand-in for the CRM server's property contracts (PELDEBEX.ServerCluster.Property): e-mail address, phone number, postal address.
namespace PELDEBEX.ServerCluster.Property
{
    using System.Linq;

    public class EmailAddress
    {
        public string Address { get; set; }
        public string Label { get; set; }
        public bool IsDefault { get; set; }
    }

    public class PhoneNumber
    {
        public string Label { get; set; }
        public bool IsDefault { get; set; }
        public string CountryCode { get; set; }
        public string AreaCode { get; set; }
        public string Number { get; set; }
        public string Extension { get; set; }

        // "+CC (AREA) NUMBER xEXT", absent parts and their separators left out.
        public override string ToString()
        {
            var parts = new[]
            {
                string.IsNullOrWhiteSpace(CountryCode) ? null : "+" + CountryCode.Trim(),
                string.IsNullOrWhiteSpace(AreaCode) ? null : "(" + AreaCode.Trim() + ")",
                string.IsNullOrWhiteSpace(Number) ? null : Number.Trim(),
                string.IsNullOrWhiteSpace(Extension) ? null : "x" + Extension.Trim()
            };
            return string.Join(" ", parts.Where(p => p != null)).Trim();
        }
    }

    public class PostAddress
    {
        public string Label { get; set; }
        public bool IsDefault { get; set; }
        public string Street { get; set; }
        public string Additional { get; set; }
        public string City { get; set; }
        public string Province { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }

        // The address lines joined with ", " (empty ones left out); Label and IsDefault are not part of it.
        public override string ToString()
        {
            var parts = new[] { Street, Additional, City, Province, PostalCode, Country }
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim());
            return string.Join(", ", parts);
        }
    }
}
