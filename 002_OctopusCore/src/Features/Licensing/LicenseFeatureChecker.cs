/*
 * Gates one license feature. IsAvailable asks the injected ILicenseChecker whether the feature
 * type may be used, and Check turns a negative answer into a DomainException naming the feature,
 * so callers can either branch or fail fast.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Features.Licensing
{
    public class LicenseFeatureChecker<TLicenseFeature> : ILicenseFeatureChecker<TLicenseFeature> where TLicenseFeature : ILicenseFeature
    {
        private readonly ILicenseChecker licenseChecker;
        private readonly TLicenseFeature licenseFeature;
        const string SalesCallout = "Please contact sales@vendor.example.";

        public LicenseFeatureChecker(ILicenseChecker licenseChecker, TLicenseFeature licenseFeature)
        {
            this.licenseChecker = licenseChecker;
            this.licenseFeature = licenseFeature;
        }

        public void Check()
        {
            if (!IsAvailable())
                throw new DomainException($"Your license does not include {licenseFeature.Id}. {SalesCallout}");
        }

        public bool IsAvailable()
        {
            // Only the type argument reaches the license checker; the injected feature instance is
            // used solely for its Id in Check's message.
            return licenseChecker.CanUseFeature<TLicenseFeature>();
        }
    }
}
