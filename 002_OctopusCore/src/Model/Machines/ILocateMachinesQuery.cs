/*
 * Runs a machine search described by LocateMachinesQuery.Arguments through the caller's executor
 * and returns deployment targets.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Machines
{
    public interface ILocateMachinesQuery
    {
        IEnumerable<DeploymentTarget> Execute(IOctopusQueryExecutor queryExecutor, LocateMachinesQuery.Arguments arguments);
    }
}
