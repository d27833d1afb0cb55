using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A message that belongs to one step's execution within a process execution.
/// </summary>
public interface IHaveStepExecutionId
{
    StepExecutionId StepExecutionId { get; }
}
