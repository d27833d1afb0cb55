/*
 * Reports how many deployment targets fall into each operating system and architecture bucket,
 * such as Linux-x64, either for one space or for all spaces. GetTargetCount groups the scoped
 * targets by architecture, operating system and shell, replaces nulls with "Unknown", then
 * regroups the rows by the key from GetTentacleGroupingIdentifier into TargetsByArchitectureCount
 * entries. The static predicates IsMac, IsWindows and IsLinux choose the bucket. QueryRow carries
 * the counts from the first grouping pass to the second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    /// <summary>
    /// Holds one bucket of the result: the grouping key and the number of targets summed into it.
    /// </summary>
    public class TargetsByArchitectureCount
    {
        public string OSArchitecture { get; set; }

        public int Count { get; set; }
    }

    public partial class MachinesByArchitectureCountCollector : ISpaceTelemetryCollector
    {
        const string DefaultValue = "Unknown";

        readonly IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;

        /// <summary>
        /// The Mac test is case-sensitive, while the Windows test ignores case. IsLinux is the
        /// remainder: any operating system string that is not the unknown value and matches neither
        /// of the other tests counts as Linux.
        /// </summary>
        private static readonly Func<QueryRow, bool> IsMac = r => r.OperatingSystem.Contains("Mac OS X");
        private static readonly Func<QueryRow, bool> IsWindows = r => r.OperatingSystem.Contains("Windows", StringComparison.InvariantCultureIgnoreCase);
        private static readonly Func<QueryRow, bool> IsLinux = r => r.OperatingSystem != OperatingSystemDetails.UnknownValue
                                                                    && !IsWindows(r)
                                                                    && !IsMac(r);

        public MachinesByArchitectureCountCollector(IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore)
        {
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
        }

        public string TelemetryKey => "machinesbyarchitecture";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            await Task.CompletedTask; // To make the method asynchronous

            return KeyValuePair.Create(TelemetryKey, (object)GetTargetCount(deploymentTargetDocumentStore.ForSpace(spaceId)));
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            await Task.CompletedTask; // To make the method asynchronous

            return KeyValuePair.Create(TelemetryKey, (object)GetTargetCount(deploymentTargetDocumentStore.ForAllSpacePartitions()));
        }

        /// <summary>
        /// Counts the targets by architecture, operating system and shell, then folds those rows
        /// into one count per grouping key such as "Linux-x64". The values live in the target's
        /// JSON, so the grouping runs in memory.
        /// </summary>
        static TargetsByArchitectureCount[] GetTargetCount(IDocumentStore<DeploymentTarget, string> scopedStore)
        {
            var rows = scopedStore.Query()
                .AsEnumerable()
                .GroupBy(t => (t.Architecture, t.OperatingSystem, t.ShellName))
                .Select(g => new QueryRow { Architecture = g.Key.Architecture, OperatingSystem = g.Key.OperatingSystem, ShellName = g.Key.ShellName, Count = g.Count() })
                .ToList();

            // Nulls are replaced before the second grouping because the predicates call Contains
            // on OperatingSystem, which a null string would not support.
            ReplaceNullsWithDefaultValue(rows);

            // Rows that differ only by shell fall into the same bucket and their counts are
            // summed. For example, rows (x64, a Linux distribution, Bash, 3) and (x64, the same
            // distribution, another shell, 2) give Linux-x64 with a count of 5.
            return rows.GroupBy(GetTentacleGroupingIdentifier)
                .Select(g => new TargetsByArchitectureCount { OSArchitecture = g.Key, Count = g.Sum(r => r.Count) })
                .ToArray();
        }

        /// <summary>
        /// Tests Linux, then Mac, then Windows. A string that passes both the Mac and Windows tests
        /// is bucketed as Mac because that test runs first. Whitespace is removed from the
        /// architecture, and hyphens too for Windows, so a Windows row with architecture "x-64"
        /// becomes "Windows-x64". An operating system equal to the unknown value gives "Unknown",
        /// whatever the architecture.
        /// </summary>
        static string GetTentacleGroupingIdentifier(QueryRow row)
        {
            if (IsLinux(row))
                return "Linux" + "-" + row.Architecture.RemoveWhitespace();

            if (IsMac(row))
                return "Mac OS X".RemoveWhitespace() + "-" + row.Architecture.RemoveWhitespace();

            if (IsWindows(row))
                return "Windows" + "-" + row.Architecture.RemoveWhitespace().Replace("-", string.Empty);

            return DefaultValue;
        }

        static void ReplaceNullsWithDefaultValue(List<QueryRow> results)
        {
            results.ForEach(result =>
            {
                result.Architecture = result.Architecture ?? DefaultValue;
                result.OperatingSystem = result.OperatingSystem ?? DefaultValue;
                result.ShellName = result.ShellName ?? DefaultValue;
            });
        }

        /// <summary>
        /// Intermediate row from the first grouping pass; it is mutable so null fields can be
        /// overwritten in place.
        /// </summary>
        class QueryRow
        {
            public string Architecture { get; set; }
            public string OperatingSystem { get; set; }
            public string ShellName { get; set; }
            public int Count { get; set; }
        }
    }
}
