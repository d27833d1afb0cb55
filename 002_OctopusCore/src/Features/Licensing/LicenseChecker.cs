/*
 * Answers licensing questions for the running installation. It reads the current key from the
 * license repository and hands the work to one of two licensing schemes, chosen by whether the key
 * is a cloud key. The full check first confirms the repository is ready, then that a key can be
 * read, and only then runs the scheme's check. Permission queries return false when no key can be
 * read, and the validation methods return an invalid result carrying the repository's error text.
 * Each call asks the repository for the key again.
 */
using System;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.Licensing.Schemes;
using Octopus.Core.Model;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Retention;
using Octopus.Core.Model.Users;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;

namespace Octopus.Core.Features.Licensing;

public class LicenseChecker : ILicenseChecker
{
    public const string CantCreateMoreTargetsMessage =
        "You cannot create another target. This will exceed the limits of your current license. Please contact sales@vendor.example to upgrade your license.";

    readonly ILicenseRepository licenseRepository;
    readonly SelfHostedLicensingScheme selfHostedLicensingScheme;
    readonly OctopusCloudLicensingScheme octopusCloudLicensingScheme;

    public LicenseChecker(
        ILicenseRepository licenseRepository,
        SelfHostedLicensingScheme selfHostedLicensingScheme,
        OctopusCloudLicensingScheme octopusCloudLicensingScheme)
    {
        this.licenseRepository = licenseRepository;
        this.selfHostedLicensingScheme = selfHostedLicensingScheme;
        this.octopusCloudLicensingScheme = octopusCloudLicensingScheme;
    }

    public bool IsReadyForLicensing() => licenseRepository.IsReadyForLicensing();

    public bool IsCurrentOctopusCloudLicense()
    {
        return licenseRepository.TryGetCurrentLicenseKey(out var currentLicenseKey, out var _)
               && currentLicenseKey.IsOctopusCloud();
    }

    public LicenseCheckResult CheckCurrentLicense()
    {
        // This is checked before reading the key. A setup still in progress yields an
        // informational, compliant result rather than an invalid-license error.
        if (!licenseRepository.IsReadyForLicensing())
        {
            return LicenseCheckResult.NotReadyForLicenseCheckYet();
        }

        if (!licenseRepository.TryGetCurrentLicenseKey(out var currentLicenseKey, out var licenseRetrievalError))
        {
            // The out key is passed on even though retrieval failed. If it is null, the result has
            // null effective and initial keys.
            return LicenseCheckResult.InvalidLicense(licenseRetrievalError, currentLicenseKey);
        }

        return Check(currentLicenseKey);
    }

    public LicenseCheckResult Check(LicenseKey licenseKey)
    {
        // Opens a tracing span. The using declaration ends it when the method returns, so the span
        // covers the scheme's whole check.
        using var activity = ActivitySources.Default.StartActivity("LicenseChecker.Check");
        return SelectLicensingScheme(licenseKey).Check(licenseKey);
    }

    ILicensingScheme SelectLicensingScheme(LicenseKey licenseKey)
    {
        // Any key for which IsOctopusCloud() is false goes to the self-hosted scheme; there is no
        // third choice.
        ILicensingScheme result = licenseKey.IsOctopusCloud()
            ? octopusCloudLicensingScheme
            : selfHostedLicensingScheme;

        return result;
    }

    public OctopusRelease[] RemoveReleasesNotCompliantWithCurrentLicense(OctopusRelease[] candidateReleases)
    {
        if (licenseRepository.TryGetCurrentLicenseKey(out var currentLicenseKey, out var _))
        {
            return SelectLicensingScheme(currentLicenseKey).RemoveNonCompliantReleases(currentLicenseKey, candidateReleases);
        }

        // With no readable key, the result is empty rather than the candidate releases.
        return Array.Empty<OctopusRelease>();
    }

    public bool CanSafelyAddNodes(int count = 1)
    {
        // Short-circuit: the scheme is consulted only once a key was read, so a lookup failure
        // means false. This pattern repeats in each CanSafely method below.
        return licenseRepository.TryGetCurrentLicenseKey(out var currentLicenseKey, out var _)
            && SelectLicensingScheme(currentLicenseKey).CanSafelyAddNodes(currentLicenseKey, count);
    }

    public bool CanSafelyAddUser(User newUserToAdd)
    {
        return licenseRepository.TryGetCurrentLicenseKey(out var currentLicenseKey, out var _)
               && SelectLicensingScheme(currentLicenseKey).CanSafelyAddUser(currentLicenseKey, newUserToAdd);
    }

    public bool CanSafelyAddProjects(int count = 1)
    {
        return licenseRepository.TryGetCurrentLicenseKey(out var currentLicenseKey, out var _)
               && SelectLicensingScheme(currentLicenseKey).CanSafelyAddProjects(currentLicenseKey, count);
    }

    public bool CanSafelyEnableProject()
    {
        return licenseRepository.TryGetCurrentLicenseKey(out var currentLicenseKey, out var _)
               && SelectLicensingScheme(currentLicenseKey).CanSafelyEnableProject(currentLicenseKey);
    }

    public bool CanSafelyAddMachines(DeploymentTargetType targetType, int count = 1)
    {
        return licenseRepository.TryGetCurrentLicenseKey(out var currentLicenseKey, out var _)
               && SelectLicensingScheme(currentLicenseKey).CanSafelyAddTargets(currentLicenseKey, targetType, count);
    }

    public bool CanSafelyEnableTarget()
    {
        return licenseRepository.TryGetCurrentLicenseKey(out var currentLicenseKey, out var _)
               && SelectLicensingScheme(currentLicenseKey).CanSafelyEnableTarget(currentLicenseKey);
    }

    public bool CanSafelyAddWorkers(int count = 1)
    {
        return licenseRepository.TryGetCurrentLicenseKey(out var currentLicenseKey, out var _)
               && SelectLicensingScheme(currentLicenseKey).CanSafelyAddWorkers(currentLicenseKey, count);
    }

    public bool CanSafelyAddSpaces(int count = 1)
    {
        return licenseRepository.TryGetCurrentLicenseKey(out var currentLicenseKey, out var _)
               && SelectLicensingScheme(currentLicenseKey).CanSafelyAddSpaces(currentLicenseKey, count);
    }

    public bool CanSafelyAddTenants(int count = 1)
    {
        return licenseRepository.TryGetCurrentLicenseKey(out var currentLicenseKey, out var _)
               && SelectLicensingScheme(currentLicenseKey).CanSafelyAddTenants(currentLicenseKey, count);
    }

    public bool CanSafelyEnableTenant()
    {
        return licenseRepository.TryGetCurrentLicenseKey(out var currentLicenseKey, out var _)
               && SelectLicensingScheme(currentLicenseKey).CanSafelyEnableTenant(currentLicenseKey);
    }

    public bool IsTelemetryEnforced
    {
        get
        {
            // Without a readable key, telemetry is reported as not enforced.
            return licenseRepository.TryGetCurrentLicenseKey(out var currentLicenseKey, out var _)
                   && SelectLicensingScheme(currentLicenseKey).IsTelemetryEnforced(currentLicenseKey);
        }
    }

    public LicenseValidationResult CanSafelySetReleaseRetentionPolicy(ReleaseRetentionPolicy retentionPolicy)
    {
       // The lambda captures the policy, so the shared helper can null-check it and look up the
       // key and scheme once for both release policy types.
       return ValidateReleaseRetentionPolicy(
            retentionPolicy,
            (scheme, key) => scheme.CanSafelySetReleaseRetentionPolicy(key, retentionPolicy));
    }

    public LicenseValidationResult CanSafelySetDefaultReleaseRetentionPolicy(SpaceDefaultLifecycleReleaseRetentionPolicy retentionPolicy)
    {
        return ValidateReleaseRetentionPolicy(
            retentionPolicy,
            (scheme, key) => scheme.CanSafelySetDefaultReleaseRetentionPolicy(key, retentionPolicy));
    }

    public LicenseValidationResult CanSafelySetPackageRetentionPolicy(int? retentionPeriod)
    {
        return ValidatePackageCacheRetentionPolicy(
            retentionPeriod,
            (scheme, key) => scheme.CanSafelySetPackageRetentionPolicy(key, retentionPeriod));
    }


    LicenseValidationResult ValidateReleaseRetentionPolicy<T>(T? retentionPolicy, Func<ILicensingScheme, LicenseKey, LicenseValidationResult> validator)
    {
        // The release policy helpers throw on a null policy before touching the repository. The
        // package helper below has no such check and passes a null period on to the scheme.
        if (retentionPolicy is null)
        {
            throw new ArgumentNullException(nameof(retentionPolicy));
        }
        if (!licenseRepository.TryGetCurrentLicenseKey(out var currentLicenseKey, out var licenseRetrievalError))
        {
            // A key lookup failure becomes an invalid result with the repository's error message
            // instead of a false or an exception.
            return LicenseValidationResult.Invalid(licenseRetrievalError);
        }

        return validator.Invoke(SelectLicensingScheme(currentLicenseKey), currentLicenseKey);
    }

    LicenseValidationResult ValidatePackageCacheRetentionPolicy<T>(T retentionPolicy, Func<ILicensingScheme, LicenseKey, LicenseValidationResult> validator)
    {
        if (!licenseRepository.TryGetCurrentLicenseKey(out var currentLicenseKey, out var licenseRetrievalError))
        {
            return LicenseValidationResult.Invalid(licenseRetrievalError);
        }

        return validator.Invoke(SelectLicensingScheme(currentLicenseKey), currentLicenseKey);
    }

    public ILicenseLimits? GetLicenseLimits()
    {
        // Runs the full check on every call. The LicenseCheckResult is returned through its
        // ILicenseLimits interface.
        var licenseCheckResult = CheckCurrentLicense();
        return licenseCheckResult;
    }

    public bool CanUseFeature<T>() where T : ILicenseFeature
    {
        return licenseRepository.TryGetCurrentLicenseKey(out var currentLicenseKey, out var _)
               && SelectLicensingScheme(currentLicenseKey).CanUseFeature<T>(currentLicenseKey);
    }

    public bool HasFeature<T>() where T : ILicenseFeature
    {
        return licenseRepository.TryGetCurrentLicenseKey(out var currentLicenseKey, out var _)
               && SelectLicensingScheme(currentLicenseKey).HasFeature<T>(currentLicenseKey);
    }

    public LicenseFeatureState GetFeatureState<T>() where T : ILicenseFeature
    {
        if (licenseRepository.TryGetCurrentLicenseKey(out var currentLicenseKey, out var _))
        {
            // Feature queries go to the scheme for the current key, so the same feature can
            // resolve differently for cloud and self-hosted keys.
            return SelectLicensingScheme(currentLicenseKey).GetFeatureState<T>(currentLicenseKey);
        }

        // With no readable key, the feature is reported as absent instead of raising an error.
        return LicenseFeatureState.CreateDoesNotHaveFeatureState();
    }
}
