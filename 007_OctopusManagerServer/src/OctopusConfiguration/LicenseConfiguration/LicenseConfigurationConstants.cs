/*
 * Holds the license placeholder text and the user-facing messages, and checks a pasted license
 * XML. ValidateLicense parses the text, verifies its signature, then tests expiry and schema
 * version, returning at the first failure. It reports the outcome as three flags plus an optional
 * error text and does not throw. LicenseConfigurationModel calls it each time the key changes.
 */
using System;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;

namespace Octopus.Manager.Server.OctopusConfiguration.LicenseConfiguration
{
    public static class LicenseConfigurationConstants
    {
        public const string LicenseKeyPlaceHolder = @"
<License Signature=""abc123"">
  <LicenseKey>12345-12345-12345-12345</LicenseKey>
  <Version>2.0<!-- License Schema Version --></Version>
  <ValidFrom>2023-01-01</ValidFrom>
  <ValidTo>2024-01-01</ValidTo>
  <Kind>Subscription</Kind>
  <MachineLimit>100</MachineLimit>
  <ProjectLimit>Unlimited</ProjectLimit>
  <UserLimit>Unlimited</UserLimit>
</License>
";

        public static LicenseValidationResult ValidateLicense(string licenseKey)
        {
            var isGarbageLicense = false;
            var isExpiredLicense = false;
            var isOldLicense = false;
            string? licenseError = null;

            // Empty or whitespace input gives all flags false and no error; the model handles a
            // missing key separately through HasLicenseKey.
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return new(isGarbageLicense, isExpiredLicense, isOldLicense, licenseError);
            }

            try
            {
                var file = XDocument.Parse(licenseKey);

                // Malformed text makes XDocument.Parse throw XmlException, which is handled below;
                // this branch covers a parse that returns no root.
                if (file.Root == null)
                {
                    isGarbageLicense = true;
                    licenseError = "No document root was found.";
                    return new(isGarbageLicense, isExpiredLicense, isOldLicense, licenseError);
                }

                // A failed signature marks the license garbage before expiry or version are ever
                // read. The tester is disposed before the later checks.
                using (var tester = new LicenseIntegrityTester(file))
                {
                    if (!tester.VerifySignature(new LicenseVerificationCertificateProvider().GetCertificate()))
                    {
                        isGarbageLicense = true;
                        licenseError = "Could not verify the license signature.";
                        return new(isGarbageLicense, isExpiredLicense, isOldLicense, licenseError);
                    }
                }

                // With no ValidTo element, expiry is not checked. The comparison uses local time:
                // ValidTo 2024-01-01 parses as midnight, so any later moment counts as expired.
                var validTo = file.Root.Element("ValidTo");
                if (validTo != null)
                {
                    // A date that DateTime.Parse cannot read throws FormatException, which the
                    // catch-all below reports as a garbage license.
                    var validToDate = DateTime.Parse(validTo.Value);
                    if (DateTime.Now > validToDate)
                    {
                        isExpiredLicense = true;
                        return new(isGarbageLicense, isExpiredLicense, isOldLicense, licenseError);
                    }
                }

                var versionEl = file.Root.Element("Version");
                // A missing Version element, or one starting "1.", marks the license old. "2.0"
                // passes, and so does "10.0", since it does not start with "1.".
                if (versionEl == null || versionEl.Value.StartsWith("1."))
                    isOldLicense = true;
            }
            catch (XmlException)
            {
                isGarbageLicense = true;
                licenseError = "The license you've provided doesn't seem to be valid XML. You should paste in the entire XML document, starting with <License> and ending at </License>.";
            }
            // ReSharper disable once CatchAllClause
            catch (Exception ex)
            {
                // Any other failure also counts as garbage; its formatted text becomes the error,
                // and it is written to the system log.
                isGarbageLicense = true;
                licenseError = ex.PrettyPrint();
                new SystemLog().Error(ex);
            }

            return new(isGarbageLicense, isExpiredLicense, isOldLicense, licenseError);
        }


        public const string OldLicenseValidationMessage = "This is a license for Octopus Deploy 1.0 and cannot be used for Octopus Deploy 2.0.";
        public const string ExpiredLicenseValidationMessage = "This license key has expired and cannot be used.";
        public const string GarbageLicenseValidationMessage = "There was a problem validating your license key. Please contact support@vendor.example.";
    }
}
