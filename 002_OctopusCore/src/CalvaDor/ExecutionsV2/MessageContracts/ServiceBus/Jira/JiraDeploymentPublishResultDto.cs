using Octopus.Data.Model;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Jira;

/// <summary>
/// What publishing a deployment to Jira Service Desk gave: whether it blocks the deployment and
/// the informational, warning and error texts, and why it failed, each kept as a sensitive value.
/// </summary>
public record JiraDeploymentPublishResultDto(
    SensitiveString? Block,
    SensitiveString? Info,
    SensitiveString? Warning,
    SensitiveString? Error,
    SensitiveString? FailureReason);
