/*
 * Blocks use of a time-limited test license once it has expired. The key's signing public key is
 * decoded as a certificate, and that certificate's NotAfter date is taken as the license's expiry.
 */
using System;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Shared.Security.Certificates;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class TimeLimitedTestLicensePolicy : ILicensingPolicy
    {
        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            var initialLicenseKey = resultBuilder.InitialLicenseKey;

            if (initialLicenseKey.IsTimeLimitedTestLicense())
            {
                var cert = CertificateEncoder.FromBase64StringPublicKeyOnly(initialLicenseKey.SigningPublicKeyBase64);
                // The current UTC time is compared with the certificate's end date, so the test
                // license keeps working until that instant passes. Keys that are not time-limited
                // test licenses skip this check entirely.
                if (DateTimeOffset.UtcNow > cert.NotAfter)
                {
                    resultBuilder.AddErrorMessageAndPreventActivities(LicenseKey.CoreLicenseFeatureId,
                    "The license you are using is a 1-day time-limited test license which should only ever be used as part of the automated testing suite for Octopus Deploy. If you are using this license as a customer, you are in breach of the license terms you agreed to when installing this software.", false);
                }
            }
        }
    }
}
