using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.Endpoints;

/// <summary>
/// A machine's endpoint as messages carry it: what the target is and can do, and the references
/// (default worker pool, proxy, certificate thumbprint, account) that go with every endpoint. Each
/// kind of endpoint with data of its own has its own record deriving from this one.
/// </summary>
public record EndpointDto(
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
    string? AccountId);
