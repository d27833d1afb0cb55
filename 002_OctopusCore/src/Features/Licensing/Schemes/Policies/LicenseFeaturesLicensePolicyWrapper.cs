/*
 * Applies a set of per-feature policies to a license check and answers feature questions for a
 * single key. Apply walks every policy and matches it to the feature with the same Id in the
 * builder's effective key. CanUseFeature and GetFeatureState work the other way round: they look
 * up the key's feature of type T and then delegate to the first policy with that feature's Id.
 */
using System.Linq;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class LicenseFeaturesLicensePolicyWrapper : ILicensingPolicy
    {
        readonly ILicenseFeaturePolicy[] featurePolicies;

        public LicenseFeaturesLicensePolicyWrapper(ILicenseFeaturePolicy[] featurePolicies)
        {
            this.featurePolicies = featurePolicies;
        }

        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            // A policy whose feature is absent from the effective key is skipped entirely, so it
            // neither applies its rules nor adds a feature.
            foreach (var featurePolicy in featurePolicies)
            {
                var effectiveLicenseFeature = resultBuilder.EffectiveLicenseKey.GetFeature(featurePolicy.Id);
                if (effectiveLicenseFeature != null)
                {
                    // The policy writes to the builder even when the feature turns out to be
                    // unusable; only the AddFeature step depends on CanUseFeature.
                    featurePolicy.Apply(resultBuilder);
                    if (featurePolicy.CanUseFeature(effectiveLicenseFeature))
                    {
                        resultBuilder.AddFeature(effectiveLicenseFeature);
                    }
                }
            }
        }

        public bool CanUseFeature<T>(LicenseKey licenseKey) where T : ILicenseFeature
        {
            var licenseFeature = licenseKey.GetFeature<T>();
            if (licenseFeature == null)
            {
                return false;
            }

            // If several policies share an Id, only the first is consulted here, while Apply runs
            // all of them. A feature in the key with no matching policy counts as unusable.
            var policy = featurePolicies.FirstOrDefault(p => p.Id == licenseFeature.Id);
            if (policy == null)
            {
                return false;
            }

            return policy.CanUseFeature(licenseFeature);
        }

        public LicenseFeatureState GetFeatureState<T>(LicenseKey licenseKey) where T : ILicenseFeature
        {
            var licenseFeature = licenseKey.GetFeature<T>();
            if (licenseFeature == null)
            {
                return LicenseFeatureState.CreateDoesNotHaveFeatureState();
            }

            // A missing feature and a missing policy both produce the same does-not-have state.
            var policy = featurePolicies.FirstOrDefault(p => p.Id == licenseFeature.Id);
            if (policy != null)
            {
                return policy.GetFeatureState(licenseFeature);
            }

            return LicenseFeatureState.CreateDoesNotHaveFeatureState();
        }
    }
}
