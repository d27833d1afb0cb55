using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A message that belongs to one process execution; the bus routes it to that execution and
/// tags its trace with the id.
/// </summary>
public interface IHaveProcessExecutionId
{
    ProcessExecutionId ProcessExecutionId { get; }
}
