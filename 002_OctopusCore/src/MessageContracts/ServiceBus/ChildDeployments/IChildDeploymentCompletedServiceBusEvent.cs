using CalvaDor.MessageContracts;

namespace Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

/// <summary>
/// A child deployment has finished: succeeded, failed, been cancelled or timed out. It carries the
/// output variables the child's steps wrote.
/// </summary>
public interface IChildDeploymentCompletedServiceBusEvent : IEvent, IHaveExternalServerTaskId
{
    IReadOnlyCollection<OutputVariableDto> OutputVariables { get; }
}
