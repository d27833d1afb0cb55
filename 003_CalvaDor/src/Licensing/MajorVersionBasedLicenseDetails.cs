/*
 * Parses, from license XML, a license tied to a single major version together with its usage
 * limits. Only versions whose major number is 0 or 1 are accepted. The required Version element
 * and the limits must both parse for an object to be produced.
 */
using System;
using System.Xml.Linq;

namespace CalvaDor.Licensing
{
    public class MajorVersionBasedLicenseDetails
    {
        public MajorVersionBasedLicenseDetails(Version licensedVersion, LicenseLimitDetails limits)
        {
            LicensedVersion = licensedVersion;
            Limits = limits;
        }

        public Version LicensedVersion { get; private set; }

        public LicenseLimitDetails Limits { get; private set; }

        public static bool TryParse(string licenseText, out MajorVersionBasedLicenseDetails license)
        {
            license = null;
            if (string.IsNullOrWhiteSpace(licenseText))
                return false;

            var doc = XDocument.Parse(licenseText);
            if (doc.Root == null)
                return false;

            // Version.Parse throws on malformed text, and GetRequired throws ArgumentException
            // when Version is missing, so those cases surface as exceptions rather than a false
            // result. A major above 1, such as 2.0, returns false.
            var version = Version.Parse(GetRequired(doc, "Version"));
            if (version.Major > 1)
                return false;

            LicenseLimitDetails limits;
            if (LicenseLimitDetails.TryParse(licenseText, out limits) == false)
                return false;

            license = new MajorVersionBasedLicenseDetails(version, limits);
            return true;
        }

        static string GetRequired(XDocument details, string element)
        {
            var field = details.Root.Element(element);
            if (field == null)
                throw new ArgumentException("The license file does not contain the required field: " + element);
            return field.Value;
        }
    }
}
