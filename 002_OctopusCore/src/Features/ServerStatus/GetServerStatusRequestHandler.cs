/*
 * Produces the server status resource: maintenance state, upgrade availability, the license's
 * maintenance expiry, and links to the other server status endpoints. Handle serves it from the
 * in-memory cache under one fixed key, so all callers share one result, and RefreshServerStatus
 * rebuilds it once the entry expires after five seconds. RefreshServerStatus reads the maintenance
 * tracker first, then the upgrade availability and license singletons. Failures in those last two
 * reads are logged and leave defaults in place, so the status is still returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Maintenance;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using Octopus.Core.Model.Installation;
using Octopus.Core.Persistence;
using Octopus.Core.Properties;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using Octopus.Core.Routes;
using Octopus.Core.Routes.Api;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;
using Octopus.Versioning;
using NodaTime;
using System;
using Microsoft.Extensions.Caching.Memory;
using Serilog;

namespace Octopus.Core.Features.ServerStatus;

class GetServerStatusRequestHandler : IHandleRequest<GetServerStatusRequest, GetServerStatusResponse>
{
    readonly ILogger logger;
    readonly IReadOnlyDocumentStore<UpgradeAvailability, string> upgradeAvailabilityStore;
    readonly IReadOnlyDocumentStore<License, string> licenseStore;
    readonly IMemoryCache cache;
    readonly IMaintenanceModeTracker maintenanceModeTracker;
    readonly ILicenseFeatureParser[] licenseFeatureParsers;

    /// <summary>
    /// One key serves every caller, because the cached resource does not depend on the request or
    /// on who sent it.
    /// </summary>
    const string CacheKey = "Octopus-ServerStatus";

    public GetServerStatusRequestHandler(ILogger logger,
        IReadOnlyDocumentStore<UpgradeAvailability, string> upgradeAvailabilityStore,
        IReadOnlyDocumentStore<License, string> licenseStore,
        IMemoryCache cache,
        IMaintenanceModeTracker maintenanceModeTracker,
        ILicenseFeatureParser[] licenseFeatureParsers)
    {
        this.logger = logger;
        // Both stores are wrapped with AsUserWithAllPermissions once here, and RefreshServerStatus
        // reads only through these wrapped stores.
        this.upgradeAvailabilityStore = upgradeAvailabilityStore.AsUserWithAllPermissions();
        this.licenseStore = licenseStore.AsUserWithAllPermissions();
        this.cache = cache;
        this.maintenanceModeTracker = maintenanceModeTracker;
        this.licenseFeatureParsers = licenseFeatureParsers;
    }

    public async Task<GetServerStatusResponse> Handle(GetServerStatusRequest request, CancellationToken cancellationToken)
    {
        await Task.CompletedTask; // Fake async action to satisfy the interface inheritance
        return new GetServerStatusResponse(await cache.GetOrCreateAsync(CacheKey, async entry =>
        {
            // Absolute expiry counts from when the entry was created, so frequent reads cannot
            // keep a stale entry alive and it is rebuilt five seconds after creation.
            entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(5);
            // The refresh runs under the cancellation token of whichever request found the entry
            // missing.
            return await RefreshServerStatus(cancellationToken);
        }));
    }

    async Task<ServerStatusResource> RefreshServerStatus(CancellationToken cancellationToken)
    {
        var isUpgradeAvailable = false;
        IVersion? maximumAvailableVersion = null;
        IVersion? maximumAvailableVersionCoveredByLicense = null;

        // Fallback used when no stored license parses; in that case it is the value that
        // MaintenanceExpires shows.
        var effectiveLicenseEndDate = LicenseKey.MaximumLicenceDate;

        // This read sits outside the try, so an exception from the maintenance tracker propagates
        // to the caller instead of being logged and swallowed.
        var inMaintenance = await maintenanceModeTracker.IsInMaintenanceModeAsync(cancellationToken);

        var isMajorMinorUpgrade = false;
        try
        {
            var upgradeAvailability =
                await upgradeAvailabilityStore.GetOrNullAsync(UpgradeAvailability.SingletonId, cancellationToken);
            if (upgradeAvailability != null)
            {
                var current = OctopusApplication.Version;
                // Each version is kept only if it is strictly newer than the running version, so
                // an equal or older stored value is reported as null.
                if (upgradeAvailability.MaximumAvailableVersion != null &&
                    upgradeAvailability.MaximumAvailableVersion.CompareTo(current) > 0)
                {
                    maximumAvailableVersion = upgradeAvailability.MaximumAvailableVersion;
                }

                if (upgradeAvailability.MaximumAvailableVersionCoveredByLicense != null &&
                    upgradeAvailability.MaximumAvailableVersionCoveredByLicense.CompareTo(current) > 0)
                {
                    maximumAvailableVersionCoveredByLicense = upgradeAvailability.MaximumAvailableVersionCoveredByLicense;
                }

                isUpgradeAvailable = maximumAvailableVersion != null && maximumAvailableVersion.CompareTo(current) > 0;
                // Example: running 2023.2.5 with newest 2023.3.1 gives Minor 3 > 2, so true.
                // Newest 2023.2.9 differs only below Minor, so false. Newest 2024.1.0 is true
                // through Major.
                isMajorMinorUpgrade = maximumAvailableVersion != null &&
                                      (maximumAvailableVersion.Major > current.Major ||
                                       maximumAvailableVersion.Minor > current.Minor);
            }

            // This runs after the upgrade checks in the same try. If this read or the parse
            // throws, the upgrade values already computed are kept and only the end date stays at
            // its default.
            var storedLicense = await licenseStore.GetOrNullAsync(License.CurrentId, cancellationToken);
            // When TryParse returns false, the end date keeps its default; the parse's error
            // output is discarded.
            if (LicenseKey.TryParse(storedLicense, out var license, out _, licenseFeatureParsers))
            {
                effectiveLicenseEndDate = license.EffectiveEndDate;
            }
        }
        catch (Exception ex)
        {
            // We'll swallow the exception, but log it, as we don't want this stopping the page properly.
            logger.Warning(ex, "There was a problem calculating license and upgrade information");
        }

        var api = Route.Api.ForSystem();

        return new ServerStatusResource
        {
            IsInMaintenanceMode = inMaintenance,
            IsDatabaseEncrypted = false,
            IsUpgradeAvailable = isUpgradeAvailable,
            IsMajorMinorUpgrade = isMajorMinorUpgrade,
            MaximumAvailableVersion = maximumAvailableVersion?.ToString(),
            MaximumAvailableVersionCoveredByLicense = maximumAvailableVersionCoveredByLicense?.ToString(),
            MaintenanceExpires = effectiveLicenseEndDate.ToShortFormat(),
            Links = LinkCollection.Self(api.ServerStatus.Index)
                .Add("Health", api.ServerStatus.Health)
                .Add("RecentLogs", api.ServerStatus.RecentLogs)
                .Add("SystemInfo", api.ServerStatus.SystemInfo)
                .Add("SystemReport", api.ServerStatus.SystemReport)
                .Add("GCCollect", api.ServerStatus.GcCollect)
                .Add("DocumentCounts", api.ServerStatus.DocumentCounts)
        };
    }
}
