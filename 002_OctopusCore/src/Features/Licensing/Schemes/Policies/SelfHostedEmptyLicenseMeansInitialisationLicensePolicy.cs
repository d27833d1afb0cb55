/*
 * When the effective license key is empty, replaces it on the result builder with the self-hosted
 * initialisation license's empty-offerings key, and leaves any non-empty key as it is.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class SelfHostedEmptyLicenseMeansInitialisationLicensePolicy : ILicensingPolicy
    {
        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            if (!resultBuilder.EffectiveLicenseKey.IsEmpty())
            {
                return;
            }

            var licenseToUse = LicenseKey.SelfHosted.InitialisationLicense.EmptyOfferings;
            resultBuilder.SupersedeLicenseKey(licenseToUse);
        }
    }
}
