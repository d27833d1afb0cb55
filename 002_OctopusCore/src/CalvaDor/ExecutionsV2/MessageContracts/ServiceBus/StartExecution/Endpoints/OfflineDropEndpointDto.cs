using Octopus.Data.Model;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.Endpoints;

/// <summary>
/// An offline drop target: where the bundle goes, the password that encrypts its sensitive
/// variables, and the optional directories the bundle's scripts use.
/// </summary>
public record OfflineDropEndpointDto(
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
    OfflineDropDestinationDto OfflineDropDestination,
    SensitiveString SensitiveVariablesEncryptionPassword,
    string? ApplicationsDirectory,
    string? OctopusWorkingDirectory) : EndpointDto(DeploymentTargetType, HasDeploymentJournal, AcquiresContainerDependencies, HasExpandableCertificate, RunsOnWorker, ScriptConsoleSupported, DeploymentActionContainer, DefaultWorkerPoolId, ProxyId, ThumbPrint, AccountId);
