/*
 * Holds the licensing rules behind ILicenseChecker's questions, with the license key passed in on
 * each call instead of read from the install. Every member takes a nullable key, so each rule must
 * decide what a missing key allows. Counts have no default values here. Targets are checked by
 * target type and count.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Retention;
using Octopus.Core.Model.Users;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;

namespace Octopus.Core.Features.Licensing.Schemes;

public interface ILicensingScheme
{
    LicenseCheckResult Check(LicenseKey? licenseKey);

    /// <summary>
    /// Returns only those candidate releases that the given key's rules keep, as a new array.
    /// </summary>
    OctopusRelease[] RemoveNonCompliantReleases(LicenseKey? licenseKey, OctopusRelease[] candidateReleases);
    bool CanSafelyAddNodes(LicenseKey? licenseKey, int count);
    bool CanSafelyAddUser(LicenseKey? licenseKey, User? newUserToAdd);
    bool CanSafelyAddProjects(LicenseKey? licenseKey, int count);
    bool CanSafelyEnableProject(LicenseKey? licenseKey);
    bool CanSafelyAddTargets(LicenseKey? licenseKey, DeploymentTargetType targetType, int count);
    bool CanSafelyEnableTarget(LicenseKey? licenseKey);
    bool CanSafelyAddWorkers(LicenseKey? licenseKey, int count);
    bool CanSafelyAddSpaces(LicenseKey? licenseKey, int count);
    bool CanSafelyAddTenants(LicenseKey? licenseKey, int count);
    bool CanSafelyEnableTenant(LicenseKey? licenseKey);
    bool IsTelemetryEnforced(LicenseKey? licenseKey);
    LicenseValidationResult CanSafelySetReleaseRetentionPolicy(LicenseKey? licenseKey, ReleaseRetentionPolicy? retentionPolicy);
    LicenseValidationResult CanSafelySetDefaultReleaseRetentionPolicy(LicenseKey? licenseKey, SpaceDefaultLifecycleReleaseRetentionPolicy? retentionPolicy);
    LicenseValidationResult CanSafelySetPackageRetentionPolicy(LicenseKey? licenseKey, int? retentionPeriod);
    /// <summary>
    /// CanUseFeature, HasFeature and GetFeatureState are generic, so the type argument selects
    /// which feature is checked against the key.
    /// </summary>
    bool CanUseFeature<T>(LicenseKey? licenseKey) where T : ILicenseFeature;
    bool HasFeature<T>(LicenseKey? licenseKey) where T : ILicenseFeature;
    LicenseFeatureState GetFeatureState<T>(LicenseKey? licenseKey) where T : ILicenseFeature;
}
