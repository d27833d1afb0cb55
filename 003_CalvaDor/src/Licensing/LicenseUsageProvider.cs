/*
 * Builds LicenseUsage snapshots from the database and from the running build. ForCompliance counts
 * enabled projects, enabled machines with listening, polling or SSH endpoints, active users and
 * all nodes inside the caller's transaction. ForCompatibility reads no database and can use a
 * candidate release's version and date in place of the running build's. Both stamp the time from
 * the injected clock and pass the release history for the running version.
 */
using System;
using System.Linq;
using System.Reflection;
using Nevermore;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Versioning.Semver;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Properties;
using Octopus.Core.Licensing;
using Octopus.Time;

namespace CalvaDor.Licensing
{
    public class LicenseUsageProvider : ILicenseUsageProvider
    {
        readonly IClock clock;
        readonly IOctopusReleaseHistoryProvider octopusReleaseHistoryProvider;

        /// <summary>
        /// Matched by exact runtime type in ForCompliance, so machines with any other endpoint
        /// type, including subclasses of these three, add nothing to the machine count.
        /// </summary>
        static readonly Type[] EndpointTypesContributingToMachineCount = new[]
        {
            typeof(ListeningTentacleEndpoint),
            typeof(PollingTentacleEndpoint),
            typeof(SshEndpoint),
        };

        public LicenseUsageProvider(IClock clock, IOctopusReleaseHistoryProvider octopusReleaseHistoryProvider)
        {
            this.clock = clock;
            this.octopusReleaseHistoryProvider = octopusReleaseHistoryProvider;
        }

        static SemanticVersion GetRunningVersion()
        {
            return OctopusApplication.SemanticVersionInfo.SemanticVersion;
        }

        static DateTime GetRunningVersionBuildDateTimeUtc()
        {
            // The build attribute string must match the "R" (RFC 1123) pattern under invariant
            // culture, or ParseExact throws.
            return DateTime.ParseExact(CalvaDorServer.Assembly.GetCustomAttribute<AssemblyBuildDateAttribute>().BuildDateTimeUtc, "R", System.Globalization.CultureInfo.InvariantCulture);
        }

        public LicenseUsage ForCompliance(IRelationalTransaction transaction)
        {
            var numberOfProjects = transaction.Query<Project>().Where("[IsDisabled] = 0").Count();

            // Machines are loaded into memory because the endpoint type filter on the next line
            // cannot be expressed in the SQL where clause.
            var machines = transaction.Query<Machine>().Where("[IsDisabled] = 0").ToList();
            var numberOfMachines = machines.Where(x => EndpointTypesContributingToMachineCount.Contains(x.Endpoint.GetType())).Count();

            var numberOfUsers = transaction.Query<User>().Where("[IsActive] = 1").Count();

            // Nodes are counted without any disabled or active filter.
            var numberOfNodes = transaction.Query<CalvaDorNode>().Count();

            return LicenseUsage.ForCompliance(clock.GetUtcTime(), numberOfProjects, numberOfMachines, numberOfUsers, numberOfNodes, GetRunningVersion(), GetRunningVersionBuildDateTimeUtc(), octopusReleaseHistoryProvider.GetReleaseHistory(OctopusApplication.SemanticVersionInfo.SemanticVersion));
        }

        /// <summary>
        /// With no candidate, version and date come from the running build; the release history is
        /// always fetched for the running version, even when a candidate is given.
        /// </summary>
        public LicenseUsage ForCompatibility(OctopusRelease candidate = null)
        {
            return LicenseUsage.ForCompatibility(clock.GetUtcTime(),
                                                 candidate != null ? candidate.Version : GetRunningVersion(),
                                                 candidate != null ? candidate.Released : GetRunningVersionBuildDateTimeUtc(),
                                                 octopusReleaseHistoryProvider.GetReleaseHistory(OctopusApplication.SemanticVersionInfo.SemanticVersion));
        }
    }
}
