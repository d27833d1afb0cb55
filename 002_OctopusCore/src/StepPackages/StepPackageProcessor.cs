/*
 * Hands a loaded step package to the registries that match its concrete type. A step goes to the
 * action handler registry. A deployment target gets a health check handler and is added to the
 * deployment target registry. Any other package type throws. The cancellation token is not used.
 */
using Octopus.Core.Features.Machines.Endpoints;

namespace Octopus.Core.StepPackages;

public class StepPackageProcessor(
    IStepPackageActionHandlerRegistry actionHandlerRegistry,
    IStepPackageDeploymentTargetRegistry deploymentTargetRegistry,
    Serilog.ILogger logger)
    : IStepPackageProcessor
{
    public async Task Process(IStepPackage stepPackage, CancellationToken _)
    {
        // The work is synchronous; this await only satisfies the async signature.
        await Task.CompletedTask;

        logger.Information("Processing step package {Identifier}", stepPackage.Identifier);
        switch (stepPackage)
        {
            case DeploymentStepStepPackage deploymentStepStepPackage:
                actionHandlerRegistry.AddStep(deploymentStepStepPackage);
                break;
            case DeploymentTargetStepPackage deploymentTargetStepPackage:
            {
                actionHandlerRegistry.AddHealthCheck(deploymentTargetStepPackage);
                deploymentTargetRegistry.Add(deploymentTargetStepPackage);
                break;
            }
            default:
                throw new InvalidOperationException(
                    $"metadata.json located within {stepPackage.Identifier} - 'type' property did not contain a supported value. Supported values are 'step', and 'deployment-target'");
        }
    }
}
