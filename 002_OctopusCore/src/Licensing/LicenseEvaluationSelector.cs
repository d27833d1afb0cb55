/*
 * Chooses an evaluator from the stored license text, falling back to the free rules when the text
 * is blank, has no root, lacks a Signature attribute or fails verification. A signed license with
 * a ValidTo element becomes a trial whatever else it holds. Otherwise ProjectLimit sets the cap,
 * and a missing element, "Unlimited" or a non-integer value all mean int.MaxValue.
 */
using System.Xml.Linq;
using Octopus.Core.Model;

namespace Octopus.Core.Licensing
{
    public class LicenseEvaluationSelector : ILicenseEvaluationSelector
    {
        readonly LicenseVerifier verifier = new LicenseVerifier(new LicenseVerificationCertificateProvider());

        public ILicenseEvaluator GetEvaluator(License license)
        {
            if (license == null || string.IsNullOrWhiteSpace(license.LicenseText))
            {
                return new FreeLicenseEvaluator();
            }

            // XDocument.Parse throws on malformed XML, so a corrupt license text surfaces as an
            // exception rather than a free-edition fallback.
            var document = XDocument.Parse(license.LicenseText);

            if (document.Root == null)
            {
                return new FreeLicenseEvaluator();
            }

            // The short-circuit matters: VerifySignature reads the Signature attribute's value and
            // would fail if it were absent.
            if (document.Root.Attribute("Signature") == null || !verifier.VerifySignature(document))
            {
                return new FreeLicenseEvaluator();
            }

            var validTo = document.Root.Element("ValidTo");

            if (validTo != null)
            {
                // DateTime.Parse throws if ValidTo is not a readable date.
                return new TrialLicenseEvaluator(System.DateTime.Parse(validTo.Value));
            }

            var projectLimit = document.Root.Element("ProjectLimit");
            if (projectLimit == null || projectLimit.Value == "Unlimited")
            {
                return new NormalLicenseEvaluator(int.MaxValue);
            }

            int limit;
            if (int.TryParse(projectLimit.Value, out limit))
            {
                return new NormalLicenseEvaluator(limit);
            }

            return new NormalLicenseEvaluator(int.MaxValue);
        }
    }
}
