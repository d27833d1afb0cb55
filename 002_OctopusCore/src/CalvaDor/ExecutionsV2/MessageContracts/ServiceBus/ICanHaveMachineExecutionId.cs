using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A message that may belong to one machine's part of a step's execution; only that machine
/// execution handles it.
/// </summary>
public interface ICanHaveMachineExecutionId
{
    MachineExecutionId? MachineExecutionId { get; }
}
