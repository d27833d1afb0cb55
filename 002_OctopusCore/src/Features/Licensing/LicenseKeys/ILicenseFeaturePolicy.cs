/*
 * A licensing policy keyed by a feature id: implementers decide whether a feature can be used, and
 * feature state defaults to unknown unless overridden.
 */
using Octopus.Core.Features.Licensing.Schemes.Policies;

namespace Octopus.Core.Features.Licensing.LicenseKeys;

public interface ILicenseFeaturePolicy : ILicensingPolicy
{
    LicenseFeatureId Id { get; }
    bool CanUseFeature(ILicenseFeature licenseFeature);

    LicenseFeatureState GetFeatureState(ILicenseFeature licenseFeature)
    {
        return LicenseFeatureState.CreateUnknownFeatureState();
    }
}
