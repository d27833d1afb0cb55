/*
 * Parses a license whose update eligibility starts at a ValidFrom date and may end at an explicit
 * MaintenanceExpires date, together with its usage limits. The XML is read once here for the dates
 * and again by LicenseLimitDetails.TryParse for the limits. An object is produced only when both
 * succeed.
 */
using System;
using System.Xml.Linq;

namespace CalvaDor.Licensing
{
    public class MaintenancePeriodBasedLicenseDetails
    {
        public MaintenancePeriodBasedLicenseDetails(DateTime validFrom, DateTime? maintenanceExpires, LicenseLimitDetails limits)
        {
            ValidFrom = validFrom;
            MaintenanceExpires = maintenanceExpires;
            Limits = limits;
        }

        public DateTime ValidFrom { get; private set; }

        public DateTime? MaintenanceExpires { get; private set; }

        public LicenseLimitDetails Limits { get; private set; }

        public static bool TryParse(string licenseText, out MaintenancePeriodBasedLicenseDetails license)
        {
            license = null;
            if (string.IsNullOrWhiteSpace(licenseText))
                return false;

            var doc = XDocument.Parse(licenseText);
            if (doc.Root == null)
                return false;

            // A missing ValidFrom makes GetRequired throw ArgumentException rather than returning
            // false. DateTime.Parse throws on text it cannot read and parses under the current
            // culture.
            var validFrom = DateTime.Parse(GetRequired(doc, "ValidFrom"));
            var maintenanceExpires = GetOptional(doc, "MaintenanceExpires");
            // An absent or empty MaintenanceExpires becomes null, which leaves the release
            // evaluator to use ValidFrom plus one year.
            var maintenanceExpiresDate = string.IsNullOrEmpty(maintenanceExpires) ? (DateTime?)null : DateTime.Parse(maintenanceExpires);

            LicenseLimitDetails limits;
            if (LicenseLimitDetails.TryParse(licenseText, out limits) == false)
                return false;

            license = new MaintenancePeriodBasedLicenseDetails(validFrom, maintenanceExpiresDate, limits);
            return true;
        }

        static string GetRequired(XDocument details, string element)
        {
            var field = details.Root.Element(element);
            if (field == null)
                throw new ArgumentException("The license file does not contain the required field: " + element);
            return field.Value;
        }

        static string GetOptional(XDocument details, string element)
        {
            var field = details.Root.Element(element);
            return (field == null) ? null : field.Value;
        }
    }
}
