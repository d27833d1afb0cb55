using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Users;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.DeploymentTargetDiscovery;

/// <summary>
/// Deployment target discovery ran for an action of a deployment or runbook run: which target type
/// and action type it was for, and how it authenticated, on behalf of which user.
/// </summary>
public record TargetDiscoveryExecutedServiceBusEvent(
    string ActionId,
    DeploymentId DeploymentId,
    RunbookRunId RunbookRunId,
    string ActionHandlerDeploymentTargetTypeId,
    string ActionType,
    string AuthenticationType,
    string AuthenticationMethod,
    UserId UserId) : IEvent;
