/*
 * Resolves the deployment action definition for a given planned action.
 */
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Orchestration;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IDeploymentActionRegistry
{
    IDeploymentActionDefinition GetDefinition(PlannedAction action);
}
