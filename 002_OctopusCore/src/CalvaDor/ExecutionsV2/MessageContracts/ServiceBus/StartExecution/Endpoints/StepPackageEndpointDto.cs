using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.Endpoints;

/// <summary>
/// An endpoint defined by a step package: the package's version and target type id, and every
/// account the target uses (not a single account id).
/// </summary>
public record StepPackageEndpointDto(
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
    string StepPackageVersion,
    IReadOnlyCollection<string> AccountIds,
    string DeploymentTargetTypeId) : EndpointDto(DeploymentTargetType, HasDeploymentJournal, AcquiresContainerDependencies, HasExpandableCertificate, RunsOnWorker, ScriptConsoleSupported, DeploymentActionContainer, DefaultWorkerPoolId, ProxyId, ThumbPrint, null);
