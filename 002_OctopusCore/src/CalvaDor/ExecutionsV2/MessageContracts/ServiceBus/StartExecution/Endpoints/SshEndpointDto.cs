using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.Endpoints;

/// <summary>
/// An SSH target: its host and port, the host key's fingerprint and algorithm, and the .NET Core
/// platform the target runs.
/// </summary>
public record SshEndpointDto(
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
    string Host,
    int Port,
    string Fingerprint,
    string HostKeyAlgorithm,
    string DotNetCorePlatform) : EndpointDto(DeploymentTargetType, HasDeploymentJournal, AcquiresContainerDependencies, HasExpandableCertificate, RunsOnWorker, ScriptConsoleSupported, DeploymentActionContainer, DefaultWorkerPoolId, ProxyId, ThumbPrint, AccountId);
