using System.Linq;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public partial class MachinesByArchitectureCountCollector
    {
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

            ReplaceNullsWithDefaultValue(rows);

            return rows.GroupBy(GetTentacleGroupingIdentifier)
                .Select(g => new TargetsByArchitectureCount { OSArchitecture = g.Key, Count = g.Sum(r => r.Count) })
                .ToArray();
        }
    }
}
