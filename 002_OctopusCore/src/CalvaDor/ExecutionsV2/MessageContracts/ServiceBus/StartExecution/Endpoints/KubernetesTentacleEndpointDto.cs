using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.Endpoints;

/// <summary>
/// A Kubernetes agent: an endpoint reached through the Tentacle it runs.
/// </summary>
public record KubernetesTentacleEndpointDto(
    DeploymentTargetType DeploymentTargetType,
    bool HasDeploymentJournal,
    bool AcquiresContainerDependencies,
    bool HasExpandableCertificate,
    bool RunsOnWorker,
    bool ScriptConsoleSupported,
    DeploymentActionContainer DeploymentActionContainer,
    string? DefaultWorkerPoolId,
    string? ProxyId,
    string? ThumbPrint,
    string? AccountId,
    TentacleEndpointConfigurationDto TentacleEndpointConfiguration) : EndpointDto(DeploymentTargetType, HasDeploymentJournal, AcquiresContainerDependencies, HasExpandableCertificate, RunsOnWorker, ScriptConsoleSupported, DeploymentActionContainer, DefaultWorkerPoolId, ProxyId, ThumbPrint, AccountId);
