/*
 * Turns machine lists into deployment variables: a comma-joined Id list for all machines, one for
 * machines whose status is Unavailable, and per-role lists under the name
 * SpecialVariables.Environment.MachinesInRole gives each role. The extension methods read and
 * write those per-role variables through that same name, so both sides agree on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Variables;
using Octopus.Variables.Special;
using Nevermore;

namespace CalvaDor.Orchestration.Deploy.Manifest
{
    public class MachineVariableCollector : IMachineVariableCollector
    {
        public VariableDeclaration CollectMachines(IEnumerable<Machine> environmentMachines)
        {
            // An empty input gives an empty string value.
            var machines = string.Join(",", environmentMachines.Select(x => x.Id));
            return new VariableDeclaration(SpecialVariables.Deployment.Machines, machines);
        }

        public VariableDeclaration CollectUnavailableMachines(IEnumerable<Machine> environmentMachines)
        {
            // Only the Unavailable status counts; machines in any other status are left out of the
            // excluded list.
            var unavailableMachines = environmentMachines.Where(m => m.Health.Status == MachineStatus.Unavailable);
            var autoExcludedMachineIds = string.Join(",", unavailableMachines.Select(m => m.Id));
            return new VariableDeclaration(SpecialVariables.Deployment.AutomaticallyExcludedMachines, autoExcludedMachineIds);
        }

        public Octostache.VariableDictionary CollectMachineByRoleVariables(IEnumerable<Machine> environmentMachines)
        {
            var machineRoleVariables = new Octostache.VariableDictionary();
            // Pairs each machine with each of its roles and groups by role ignoring case, so Web
            // and web share one variable keyed by the first spelling met; a machine listing both
            // spellings appears twice.
            var machinesByRole = environmentMachines
                .SelectMany(m => m.Roles.Select(r => new { Machine = m, Role = r }))
                .GroupBy(mr => mr.Role, mr => mr.Machine, StringComparer.OrdinalIgnoreCase);

            foreach (var machines in machinesByRole)
            {
                machineRoleVariables.SetMachinesInRole(machines.Key, new ReferenceCollection(machines.Select(m => m.Id)));
            }

            return machineRoleVariables;
        }
    }

    public static class VariableDictionaryExtensions
    {
        public static ReferenceCollection GetMachinesInRole(this Octostache.VariableDictionary variableDictionary, string role)
        {
            var variableName = SpecialVariables.Environment.MachinesInRole(role);
            return new ReferenceCollection(variableDictionary.GetStrings(variableName));
        }

        public static void SetMachinesInRole(this Octostache.VariableDictionary variableDictionary, string role, ReferenceCollection machines)
        {
            var variableName = SpecialVariables.Environment.MachinesInRole(role);
            variableDictionary.SetStrings(variableName, machines);
        }
    }
}
