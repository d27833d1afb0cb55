/*
 * Picks the action handler that discovers targets of a given deployment target type. Step package
 * types get a handler built from their package metadata. Any other provider supplies its own
 * handler directly, which may be null.
 */
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.RelationalStorage;
using Octopus.Core.StepPackages;
using Octopus.Data;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;

public class TargetDiscoveryActionHandlerFactory : ITargetDiscoveryActionHandlerFactory
{
    readonly IStepPackageStore stepPackageStore;

    public TargetDiscoveryActionHandlerFactory(IStepPackageStore stepPackageStore)
    {
        this.stepPackageStore = stepPackageStore;
    }

    public async Task<IActionHandler?> Create(IDeploymentTargetTypeProvider deploymentTargetTypeProvider, CancellationToken cancellationToken)
    {
        if (deploymentTargetTypeProvider is StepPackageDeploymentTargetTypeProvider stepPackageDeploymentTargetTypeProvider)
        {
            // A step package type without discovery support gets no handler, and the metadata
            // lookup is skipped.
            if (!stepPackageDeploymentTargetTypeProvider.SupportsDiscovery)
            {
                return null;
            }

            var deploymentTargetMetadata = await stepPackageStore.TryGetMetadata(stepPackageDeploymentTargetTypeProvider.DeploymentTargetType.Id, stepPackageDeploymentTargetTypeProvider.Version, cancellationToken);
            // Any non-success result for this type id and version yields null. On success, the
            // metadata JSON is deserialised with the version converter and wrapped in a step
            // package discovery handler.
            if (deploymentTargetMetadata is ISuccessResult<string> successResult)
            {
                return new StepPackages.StepPackageDeploymentTargetDiscoveryActionHandler(JsonConvert.DeserializeObject<DeploymentTargetMetadata>(successResult.Value, new OctopusVersionConverter())!);
            }

            return null;
        }

        return deploymentTargetTypeProvider.DiscoveryActionHandlerForTargetType;
    }
}
