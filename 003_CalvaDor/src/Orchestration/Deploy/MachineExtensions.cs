/*
 * LINQ extension methods that narrow a set of machines for a deployment and format their names.
 * The filters return deferred queries, so they can be chained and are evaluated only when
 * enumerated.
 */
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Shared.Util;
using Octostache;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy
{
    public static class MachineExtensions
    {
        public static IEnumerable<Machine> FilterByRolesInvolvedInADeployment(this IEnumerable<Machine> machines, IRelationalTransaction transaction, Deployment deployment)
        {
            // The target roles are loaded right away, while the filtering waits until the result
            // is enumerated. A machine is kept if it shares at least one role with them.
            var targetRoles = deployment.GetRolesInvolvedInDeployment(transaction);
            return machines.Where(m => m.Roles.Overlaps(targetRoles));
        }

        public static IEnumerable<Machine> FilterBySpecificMachines(this IEnumerable<Machine> machines, Deployment deployment)
        {
            // A null or empty SpecificMachineIds list means no restriction, so the input is
            // returned unchanged.
            return deployment.SpecificMachineIds != null && deployment.SpecificMachineIds.Count > 0
                ? machines.Where(m => deployment.SpecificMachineIds.Contains(m.Id))
                : machines;
        }

        public static IEnumerable<Machine> FilterByMachinesAlreadyInvolvedInADeployment(this IEnumerable<Machine> machines, VariableDictionary variables)
        {
            // Keeps only machines whose ids appear in the deployment's machines variable.
            var includedMachineIds = variables.GetStrings(SpecialVariables.Deployment.Machines);
            return machines.Where(m => includedMachineIds.Contains(m.Id));
        }

        public static string ToCommaDelimitedNames(this IEnumerable<Machine> machines)
        {
            // Names are sorted before joining, so machines named "web2" and "db1" give "db1,
            // web2".
            return string.Join(", ", machines.Select(m => m.Name).OrderBy(s => s));
        }
    }
}
