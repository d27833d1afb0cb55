/*
 * Parses a trial license, which carries only the ValidTo date at which the trial ends.
 */
using System;
using System.Xml.Linq;

namespace CalvaDor.Licensing
{
    public class TrialLicenseDetails
    {
        public TrialLicenseDetails(DateTimeOffset validTo)
        {
            ValidTo = validTo;
        }

        public DateTimeOffset ValidTo { get; private set; }

        public static bool TryParse(string licenseText, out TrialLicenseDetails license)
        {
            license = null;
            if (string.IsNullOrWhiteSpace(licenseText))
                return false;

            var doc = XDocument.Parse(licenseText);
            if (doc.Root == null)
                return false;

            var validTo = doc.Root.Element("ValidTo");
            // Unlike the other license parsers, a missing required element returns false here
            // instead of throwing.
            if (validTo == null)
                return false;

            // The parsed DateTime converts implicitly to DateTimeOffset. For a local or
            // unspecified value, the conversion uses the machine's local offset.
            license = new TrialLicenseDetails(DateTime.Parse(validTo.Value));

            return true;
        }
    }
}
