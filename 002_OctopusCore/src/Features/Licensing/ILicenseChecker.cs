/*
 * Answers license questions for the current install. It says whether licensing is ready and what
 * the current license allows. It also says whether adding nodes, users, projects, machines,
 * workers, spaces or tenants stays within the license, and the same for enabling projects, targets
 * or tenants or setting retention policies. Feature checks are generic over an ILicenseFeature
 * type. ILicenseFeatureChecker narrows this to one feature type, with Check and a boolean
 * IsAvailable.
 */
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Retention;
using Octopus.Core.Model.Users;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;

namespace Octopus.Core.Features.Licensing
{
    public interface ILicenseChecker
    {
        bool IsReadyForLicensing();
        bool IsCurrentOctopusCloudLicense();
        LicenseCheckResult CheckCurrentLicense();
        /// <summary>
        /// Unlike CheckCurrentLicense, this checks a key passed in by the caller, which may be
        /// null.
        /// </summary>
        LicenseCheckResult Check(LicenseKey? licenseKey);

        OctopusRelease[] RemoveReleasesNotCompliantWithCurrentLicense(OctopusRelease[] candidateReleases);
        /// <summary>
        /// Count parameters default to one, so a call without a count asks about adding a single
        /// item.
        /// </summary>
        bool CanSafelyAddNodes(int count = 1);
        bool CanSafelyAddUser(User? newUserToAdd);
        bool CanSafelyAddProjects(int count = 1);
        bool CanSafelyEnableProject();
        bool CanSafelyAddMachines(DeploymentTargetType targetType, int count = 1);
        bool CanSafelyEnableTarget();
        bool CanSafelyAddWorkers(int count = 1);
        bool CanSafelyAddSpaces(int count = 1);
        bool CanSafelyAddTenants(int count = 1);
        bool CanSafelyEnableTenant();
        bool IsTelemetryEnforced { get; }
        LicenseValidationResult CanSafelySetReleaseRetentionPolicy(ReleaseRetentionPolicy? retentionPolicy);
        LicenseValidationResult CanSafelySetDefaultReleaseRetentionPolicy(SpaceDefaultLifecycleReleaseRetentionPolicy? retentionPolicy);
        LicenseValidationResult CanSafelySetPackageRetentionPolicy(int? retentionPeriod);
        ILicenseLimits GetLicenseLimits();
        bool CanUseFeature<T>() where T : ILicenseFeature;
        bool HasFeature<T>() where T : ILicenseFeature;
        LicenseFeatureState GetFeatureState<T>() where T : ILicenseFeature;
    }

    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public interface ILicenseFeatureChecker<TLicenseFeature> where TLicenseFeature : ILicenseFeature
    {
        void Check();
        bool IsAvailable();
    }
}
