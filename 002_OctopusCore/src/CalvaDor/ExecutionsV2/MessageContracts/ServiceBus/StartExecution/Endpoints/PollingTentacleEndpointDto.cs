using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.Endpoints;

/// <summary>
/// A polling Tentacle at its address.
/// </summary>
public record PollingTentacleEndpointDto(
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
    Uri Uri) : TentacleEndpointDto(DeploymentTargetType, HasDeploymentJournal, AcquiresContainerDependencies, HasExpandableCertificate, RunsOnWorker, ScriptConsoleSupported, DeploymentActionContainer, DefaultWorkerPoolId, ProxyId, ThumbPrint, AccountId, Uri);
