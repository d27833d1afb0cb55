/*
 * Supplies an IStepPackageActionHandlerRegistry whose ActionHandlers and
 * DeploymentActionDefinitions are both empty lists created once per instance, so code enumerating
 * this registry finds no versioned action handlers and no deployment action definitions.
 */
using Octopus.Core.Orchestration;
using Octopus.Core.StepPackages;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public class ResilientStepPackageActionHandlerRegistry : IStepPackageActionHandlerRegistry
    {
        public IEnumerable<IVersionedActionHandler> ActionHandlers { get; } = new List<IVersionedActionHandler>()
            {
            };

        public IEnumerable<IDeploymentActionDefinition> DeploymentActionDefinitions { get; } =
            new List<IDeploymentActionDefinition>()
            {
            };
    }
}
