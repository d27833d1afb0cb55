using JetBrains.Annotations;

namespace Octopus.Core.Features.Licensing;

/// <summary>
/// How available a licensed feature is. Trial licences are covered by the DoesNotHaveFeature and
/// Licensed cases.
/// </summary>
[UsedImplicitly]
public enum LicenseFeatureStatus
{
    /// <summary>
    /// Could not determine whether or not the feature will be available
    /// </summary>
    Unknown,

    /// <summary>
    /// Definitely will not be available. It's not a trial and we do not have the relevant feature; or it's a trial and
    /// the trial period has expired.
    /// </summary>
    DoesNotHaveFeature,

    /// <summary>
    /// Definitely grants access to the feature (or owner of trial given licence has access to feature)
    /// </summary>
    Licensed,

    /// <summary>
    /// Definitely grants access to the feature, but the associated system time is past
    /// </summary>
    Expired
}
