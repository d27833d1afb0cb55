/*
 * Turns environment machines into variables: a declaration for the machines, a declaration for
 * unavailable machines, and a dictionary of machine-by-role variables.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octostache;

namespace CalvaDor.Orchestration.Deploy.Manifest
{
    public interface IMachineVariableCollector
    {
        VariableDeclaration CollectMachines(IEnumerable<Machine> environmentMachines);
        VariableDeclaration CollectUnavailableMachines(IEnumerable<Machine> environmentMachines);
        VariableDictionary CollectMachineByRoleVariables(IEnumerable<Machine> environmentMachines);
    }
}
