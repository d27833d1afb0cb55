/*
 * Provides static helpers that summarise a set of machines. GetMachineHealthStatusLookup builds an
 * id-to-health map, which the upgrade check and the health counts take as input. Both fall back to
 * Unknown for ids missing from the map. The other helpers count machines by communication style
 * and by deployment target type.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Summary
{
    public static class SummaryHelpers
    {
        /// <summary>
        /// Returns true when at least one eligible, upgradable machine needs a tentacle upgrade,
        /// and fills the two out sets with the ids to upgrade. Both sets are new on every call and
        /// may be empty.
        /// </summary>
        public static bool CheckIfTentacleUpgradesRequiredForMachines(IEnumerable<Machine> machines, Dictionary<string, MachineModelHealthStatus> machineHealthStatusLookup, out HashSet<string> machineIdsForCalamariUpgrade, out HashSet<string> machineIdsForTentacleUpgrade)
        {
            var tentacleUpgradeRequired = false;
            machineIdsForCalamariUpgrade = new HashSet<string>();
            machineIdsForTentacleUpgrade = new HashSet<string>();

            foreach (var machine in machines)
            {
                var machineHealthStatus = machineHealthStatusLookup.TryGetValue(machine.Id, out var healthStatus) ? healthStatus : MachineModelHealthStatus.Unknown;

                if (machine.IsDisabled)
                    continue;
                if (!machine.Endpoint.TryGetTentacleEndpointConfiguration(out _) && machineHealthStatus == MachineModelHealthStatus.Unavailable)
                    continue;
                // Only enabled machines whose status is not Unknown, Unavailable or Unhealthy
                // reach the upgrade checks below.
                if (machineHealthStatus == MachineModelHealthStatus.Unknown || machineHealthStatus == MachineModelHealthStatus.Unavailable || machineHealthStatus == MachineModelHealthStatus.Unhealthy)
                    continue;

                // An upgradable machine is listed for a tentacle upgrade only when
                // UpgradeRequired is true.
                if (machine.CanBeUpgraded)
                {
                    tentacleUpgradeRequired = tentacleUpgradeRequired || machine.UpgradeRequired;
                    if (machine.UpgradeRequired)
                        machineIdsForTentacleUpgrade.Add(machine.Id);
                }

                // A machine goes into the Calamari set only when it needs no tentacle upgrade,
                // whatever CanBeUpgraded says. Example: UpgradeRequired false and
                // HasLatestCalamari false gives the Calamari set. UpgradeRequired true on an
                // upgradable machine gives the tentacle set only.
                if (!machine.UpgradeRequired && !machine.HasLatestCalamari)
                    machineIdsForCalamariUpgrade.Add(machine.Id);
            }

            return tentacleUpgradeRequired;
        }

        public static Dictionary<string, MachineModelHealthStatus> GetMachineHealthStatusLookup(IEnumerable<Machine> machines)
        {
            var machineHealthStatuses = new Dictionary<string, MachineModelHealthStatus>();

            // Dictionary.Add throws ArgumentException if two machines share an Id.
            foreach (var machine in machines)
                machineHealthStatuses.Add(machine.Id, MachineMapping.GetMachineHealthStatusSummary(machine));

            return machineHealthStatuses;
        }

        public static Dictionary<string, int> GetMachineHealthStatusSummaries(IEnumerable<Machine> machines, Dictionary<string, MachineModelHealthStatus> machineHealthStatusLookup)
        {
            var validMachines = machines.Where(m => m.IsDisabled == false);

            // Every enum name gets an entry, including zero counts, and disabled machines are left
            // out. Example: enabled A is Unhealthy, enabled B is absent from the lookup, and C is
            // disabled. The result is Unhealthy 1, Unknown 1, and all other names 0.
            return Enum.GetNames(typeof(MachineModelHealthStatus))
                .ToDictionary(name => name,
                    name => validMachines.Select(m => machineHealthStatusLookup.ContainsKey(m.Id) ? machineHealthStatusLookup[m.Id] : MachineModelHealthStatus.Unknown)
                        .Count(x => x.ToString() == name));
        }

        public static Dictionary<string, int> GetMachineEndpointSummaries(IEnumerable<Machine> machines)
        {
            // A null Endpoint or target type gives null, which matches no name, so that machine is
            // not counted. ToString("G") yields the enum member name used as the key.
            return Enum.GetNames(typeof(CommunicationStyle))
                .ToDictionary(style => style,
                    style => machines.Count(m => m.Endpoint?.DeploymentTargetType?.ToCommunicationStyle().ToString("G") == style));
        }

        public static Dictionary<string, int> GetDeploymentTargetSummaries(IEnumerable<Machine> machines)
        {
            // Only target type ids that occur get keys. Disabled machines are included, and a
            // machine with a null Endpoint or target type throws here.
            return machines
                .GroupBy(p => p.Endpoint.DeploymentTargetType.Id)
                .ToDictionary(g => g.Key, g => g.Count());
        }
    }
}
