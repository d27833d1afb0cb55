/*
 * Adds a tentacle configuration object to the common endpoint data. It derives straight from
 * ExecutionsEndpoint rather than from ExecutionsTentacleEndpoint. As a result it has no Uri and
 * does not expose the Thumbprint member that ExecutionsTentacleEndpoint implements.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.ExecutionsV2.Machines.Endpoints;

public class ExecutionsKubernetesTentacleEndpoint : ExecutionsEndpoint
{
    public ExecutionsKubernetesTentacleEndpoint(
        DeploymentTargetType deploymentTargetType,
        bool hasDeploymentJournal,
        bool acquiresContainerDependencies,
        bool hasExpandableCertificate,
        bool runsOnWorker,
        bool scriptConsoleSupported,
        DeploymentActionContainer deploymentActionContainer,
        string? defaultWorkerPoolId,
        string? proxyId,
        string? thumbPrint,
        string? accountId,
        ExecutionsTentacleEndpointConfiguration tentacleEndpointConfiguration)
        : base(deploymentTargetType, hasDeploymentJournal, acquiresContainerDependencies, hasExpandableCertificate, runsOnWorker, scriptConsoleSupported, deploymentActionContainer, defaultWorkerPoolId, proxyId,
            thumbPrint, accountId)
    {
        // The configuration is stored as given, without a null check.
        TentacleEndpointConfiguration = tentacleEndpointConfiguration;
    }

    public ExecutionsTentacleEndpointConfiguration TentacleEndpointConfiguration { get; private set; }
}
