/*
 * Summarizes a set of machines for an API response. It builds a per-machine health lookup, then
 * uses that lookup to count enabled machines per health status and to decide which machines need a
 * Tentacle or Calamari upgrade. Endpoint counts come from the machines alone.
 * GetMachineHealthStatusLookup must run first, since the other health methods read its result and
 * treat any machine missing from it as Unhealthy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Machines;
using Octopus.Core.Model.Machines;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Endpoints;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.Infrastructure.Summary
{
    public abstract class SummaryResponderBase<TResponder, TMachine> : CustomQueryResponder<TResponder> where TResponder : SummaryResponderBase<TResponder, TMachine> where TMachine : Machine
    {
        /// <summary>
        /// Returns true if any qualifying machine has a suggested, unlocked Tentacle upgrade;
        /// qualifying machines without one that lack the latest Calamari go into the out set
        /// instead.
        /// </summary>
        protected bool CheckIfTentacleUpgradesRequiredForMachines(IEnumerable<TMachine> machines, Dictionary<string, MachineModelHealthStatus> machineHealthStatusLookup, out HashSet<string> machineIdsForCalamariUpgrade)
        {
            var upgradesRequired = false;
            machineIdsForCalamariUpgrade = new HashSet<string>();
            foreach (var machine in machines)
            {
                TentacleDetailsResource tentacleDetails = null;
                if (machine.Endpoint.CommunicationStyle == CommunicationStyle.TentaclePassive || machine.Endpoint.CommunicationStyle == CommunicationStyle.TentacleActive)
                {
                    // Only Tentacle endpoints carry version details; for other styles, or if the
                    // mapped resource is not a Tentacle endpoint, the details stay null.
                    tentacleDetails = (MachineMapping.MapMachineEndpoint(machine.Endpoint, machine) as TentacleEndpointResource)?.TentacleVersionDetails;
                }

                var machineHealthStatus = machineHealthStatusLookup.ContainsKey(machine.Id) ? machineHealthStatusLookup[machine.Id] : MachineModelHealthStatus.Unhealthy;
                // Taken together, only enabled machines whose status is not Unhealthy, HasWarnings
                // or CalamariNeedsUpgrade reach the upgrade checks.
                if (!machine.IsDisabled
                    && (machineHealthStatus != MachineModelHealthStatus.HasWarnings || tentacleDetails == null)
                    && machineHealthStatus != MachineModelHealthStatus.Unhealthy
                    && machineHealthStatus != MachineModelHealthStatus.HasWarnings
                    && machineHealthStatus != MachineModelHealthStatus.CalamariNeedsUpgrade)
                {
                    if (tentacleDetails != null && tentacleDetails.UpgradeSuggested && !tentacleDetails.UpgradeLocked)
                    {
                        upgradesRequired = true;
                    }
                    else if(!machine.HasLatestCalamari)
                    {
                        machineIdsForCalamariUpgrade.Add(machine.Id);
                    }
                }
            }

            return upgradesRequired;
        }
        
        protected Dictionary<string, MachineModelHealthStatus> GetMachineHealthStatusLookup(IEnumerable<TMachine> machines)
        {
            var machineHealthStatusLookup = new Dictionary<string, MachineModelHealthStatus>();
            foreach (var machine in machines)
            {
               // Dictionary.Add throws on a repeated key, so machine Ids must be unique.
               machineHealthStatusLookup.Add(machine.Id, machine.GetMachineHealthStatusSummary());
            }
            return machineHealthStatusLookup;
        }

        protected static Dictionary<string, int> GetMachineHealthStatusSummaries(IEnumerable<TMachine> machines, Dictionary<string, MachineModelHealthStatus> machineHealthStatusLookup)
        {
            var validMachines = machines.Where(m => !m.IsDisabled);
            // Every status name gets an entry, zero if unused; two enabled Healthy machines and
            // one disabled one give Healthy 2 and every other status 0.
            return Enum.GetNames(typeof(MachineModelHealthStatus)).ToDictionary(name => name, name => validMachines.Select(m => machineHealthStatusLookup.ContainsKey(m.Id) ? machineHealthStatusLookup[m.Id] : MachineModelHealthStatus.Unhealthy).Count(x => x.ToString() == name));
        }

        protected static Dictionary<string, int> GetMachineEndpointSummaries(IEnumerable<TMachine> machines)
        {
            // Disabled machines are counted here; a machine with a null endpoint matches no name.
            return Enum.GetNames(typeof(CommunicationStyle)).ToDictionary(name => name, name => machines.Count(m => m.Endpoint?.CommunicationStyle.ToString() == name));
        }
    }
}
