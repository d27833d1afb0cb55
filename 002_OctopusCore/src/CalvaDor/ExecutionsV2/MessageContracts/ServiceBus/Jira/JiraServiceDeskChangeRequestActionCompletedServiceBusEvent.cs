using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Spaces;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Jira;

/// <summary>
/// Publishing a deployment to Jira Service Desk has completed, with its result.
/// </summary>
public record JiraServiceDeskChangeRequestActionCompletedServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    SpaceId SpaceId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    JiraExecutionId JiraExecutionId,
    JiraDeploymentPublishResultDto JiraDeploymentPublishResult) : IEvent, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId;
