/*
 * Decides whether a stored licence is compliant with current usage or compatible with a candidate
 * release. Both paths parse the licence text into a key and pass it to LicenseEvaluator with usage
 * figures from the usage provider; the compliance path also verifies the XML signature once the
 * evaluation passes.
 */
using System.Xml.Linq;
using Nevermore;
using Octopus.Core.Model.Installation;
using Octopus.Core.Licensing;

namespace CalvaDor.Licensing
{
    public class LicenseComplianceChecker : ILicenseComplianceChecker
    {
        readonly ILicenseUsageProvider licenseUsageProvider;
        readonly ILicenseVerifier verifier;

        public LicenseComplianceChecker(ILicenseUsageProvider licenseUsageProvider, ILicenseVerifier verifier)
        {
            this.licenseUsageProvider = licenseUsageProvider;
            this.verifier = verifier;
        }

        public ComplianceCheckResult CheckComplianceForCurrentLicense(IRelationalTransaction transaction)
        {
            // Loads the record stored under the fixed id "license". It may be null, in which case
            // LicenseKey.Parse receives null text.
            var license = transaction.Load<License>("license");

            return CheckCompliance(transaction, license);
        }

        public ComplianceCheckResult CheckCompliance(IRelationalTransaction transaction, License license)
        {
            var key = LicenseKey.Parse(license?.LicenseText);
            var usage = licenseUsageProvider.ForCompliance(transaction);

            var result = LicenseEvaluator.Evaluate(key, usage);

            // Only need to worry about a null/empty license if it is not a Free license
            if (result.IsCompliant && license != null && !string.IsNullOrWhiteSpace(license.LicenseText))
            {
                // Non-compliant evaluations are returned unchanged, without a signature check.
                // XDocument.Parse throws if the text is not well-formed XML.
                var xDoc = XDocument.Parse(license.LicenseText);
                if (!verifier.VerifySignature(xDoc))
                {
                    return ComplianceCheckResult.NonCompliant("The license signature could not be successfully validated, please contact Octopus Deploy support for assistance.");
                }
            }

            return result;
        }

        public ComplianceCheckResult CheckCompatibility(License license, OctopusRelease candidate = null)
        {
            var key = LicenseKey.Parse(license?.LicenseText);
            // Usage comes from ForCompatibility with the candidate, which may be null, instead of
            // from a transaction, and no signature is verified here.
            var usage = licenseUsageProvider.ForCompatibility(candidate);
            return LicenseEvaluator.Evaluate(key, usage);
        }
    }
}
