using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using NServiceBus;
using Octopus.Data.Model;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Jira;

/// <summary>
/// Asks for a deployment to be published to a Jira Service Desk service (by its id) for change
/// request approval.
/// </summary>
public record PublishDeploymentToJiraServiceDeskCommand(
    ProcessExecutionId ProcessExecutionId,
    SpaceId SpaceId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    JiraExecutionId JiraExecutionId,
    DeploymentId DeploymentId,
    SensitiveString ServiceId) : ICommand, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId;
