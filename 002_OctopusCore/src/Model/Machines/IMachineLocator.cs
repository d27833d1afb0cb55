/*
 * Resolves an array of strings, each a machine name or id, through the caller's query executor
 * into one MachineLocator.Result.
 */
using Autofac;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Model.Machines
{
    public interface IMachineLocator
    {
        MachineLocator.Result ResolveMachinesByNamesOrIds(string[] namesOrIds, IOctopusQueryExecutor queryExecutor);
    }
}
