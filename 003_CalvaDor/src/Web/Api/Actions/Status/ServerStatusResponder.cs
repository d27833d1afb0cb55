/*
 * Serves the server status resource: maintenance mode, upgrade availability, licence maintenance
 * expiry and links to the other status endpoints. Execute asks the cache for the resource under
 * one fixed key. It passes RefreshServerStatus as the factory with a five-second lifetime, so
 * frequent polling can reuse a recent result instead of reading the store every time.
 * RefreshServerStatus reads the maintenance, upgrade-availability and licence documents in a
 * single read transaction. When the upgrade or licence lookup fails, it reports defaults.
 */
using System;
using System.Linq;
using Nancy;
using NodaTime;
using Nevermore;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.Maintenance;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Properties;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using Octopus.Diagnostics;
using CalvaDor.Caching;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;
using Octopus.Versioning;

namespace CalvaDor.Web.Api.Actions.Status
{
    public class ServerStatusResponder : CustomActionResponder<ServerStatusResponder>
    {
        /// <summary>
        /// Every request reads and refreshes this one cache entry.
        /// </summary>
        const string cacheKey         = "Octopus-ServerStatus";
        readonly ILog                 log;
        readonly IOctopusRelationalStore store;
        readonly ServerStatusRoutes      serverStatusRoutes;
        readonly IOctopusCache cache;
        
        public ServerStatusResponder(ILog log,
            IOctopusRelationalStore store,
            ServerStatusRoutes serverStatusRoutes,
            IOctopusCache cache)
        {
            this.log = log;
            this.store = store;
            this.serverStatusRoutes = serverStatusRoutes;
            this.cache = cache;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override Response Execute()
        {
            // The five-second lifetime is handed to the cache along with the factory that rebuilds
            // the resource.
            var serverStatusResponse = cache.GetOrAdd(
                cacheKey,
                RefreshServerStatus,
                TimeSpan.FromSeconds(5));

            return Response.AsOctopusJson(serverStatusResponse, HttpStatusCode.OK);
        }

        ServerStatusResource RefreshServerStatus()
        {
            var isUpToDate = false;
            IVersion majorMinorUpgradeVersion = null;
            IVersion upgradeVersion = null;
            // Starts at the maximum licence date, so an expiry is still reported when no licence
            // parses or the lookup throws.
            var licenceEndDate = LicenseKey.MaximumLicenceDate;
            bool isInMaintenanceMode;
            bool isMajorOrMinorUpgrade = false;
            using (var tx = store.BeginTransaction(RetriableOperation.Read, "ServerStatusResponder"))
            {
                // The loads run with all permissions, independent of the calling user.
                var executor = tx.AsUserWithAllPermissions();
                // Maintenance mode is read outside the try block, so a failure here propagates
                // instead of being logged and defaulted.
                isInMaintenanceMode = executor.Load<MaintenanceConfiguration>(MaintenanceConfiguration.SingletonId).IsInMaintenanceMode;

                try
                {
                    var availability = executor.Load<UpgradeAvailability>(UpgradeAvailability.SingletonId);
                    var appVersion = OctopusApplication.Version;
                    if (availability != null)
                    {
                        if (availability.MaximumAvailableVersion != null)
                        {
                            // A version is kept only when it is strictly newer than the running
                            // one. Running 4.1 with 4.2 available sets upgradeVersion to 4.2; with
                            // 4.1 available it stays null.
                            if (availability.MaximumAvailableVersion.CompareTo(appVersion) > 0)
                            {
                                upgradeVersion = availability.MaximumAvailableVersion;
                            }
                        }

                        if (availability.MaximumAvailableVersionCoveredByLicense != null)
                        {
                            // The same strictly-newer rule applies to the newest version the
                            // licence covers; the result is reported as
                            // MaximumAvailableVersionCoveredByLicense.
                            if (availability.MaximumAvailableVersionCoveredByLicense.CompareTo(appVersion) > 0)
                            {
                                majorMinorUpgradeVersion = availability.MaximumAvailableVersionCoveredByLicense;
                            }
                        }

                        // Because upgradeVersion is only assigned when newer than appVersion, this
                        // is true exactly when it was set above; it becomes IsUpgradeAvailable.
                        isUpToDate = upgradeVersion != null && upgradeVersion.CompareTo(appVersion) > 0;
                        // Flags a higher major or minor number. Running 4.1.3 against 4.2.0 gives
                        // true; against 4.1.5 it gives false.
                        isMajorOrMinorUpgrade = upgradeVersion != null && (upgradeVersion.Major > appVersion.Major || upgradeVersion.Minor > appVersion.Minor);
                    }

                    var license = executor.Load<License>(Octopus.Core.Model.Installation.License.CurrentId);
                    // A licence that does not parse is passed over and the maximum date stays in
                    // place.
                    if (LicenseKey.TryParse(license, out var licenceKey, out var error))
                    {
                        licenceEndDate = licenceKey.EffectiveEndDate;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the upgrade or licence lookups is logged as a warning,
                    // and the values assigned before the try are reported.
                    log.Warn(ex, "There was a problem calculating license and upgrade information");
                }
            }

            // IsDatabaseEncrypted is always false here. The version fields are strings, or null
            // when no newer version was found.
            var resource = new ServerStatusResource
            {
                IsInMaintenanceMode = isInMaintenanceMode,
                IsDatabaseEncrypted = false,
                IsUpgradeAvailable = isUpToDate,
                IsMajorMinorUpgrade = isMajorOrMinorUpgrade,
                MaximumAvailableVersion = upgradeVersion?.ToString(),
                MaximumAvailableVersionCoveredByLicense = majorMinorUpgradeVersion?.ToString(),
                MaintenanceExpires = licenceEndDate.ToShortFormat(),
                Links = LinkCollection.Self(serverStatusRoutes.Index)
                    .Add("Health", serverStatusRoutes.Health)
                    .Add("RecentLogs", serverStatusRoutes.RecentLogs)
                    .Add("SystemInfo", serverStatusRoutes.SystemInfo)
                    .Add("SystemReport", serverStatusRoutes.SystemReport)
                    .Add("GCCollect", serverStatusRoutes.GcCollect)
            };
            return resource;
        }
    }
}
