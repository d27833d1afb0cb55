using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Deletes a process execution once it has been finalised.
/// </summary>
public record DeleteProcessExecutionCommand(ProcessExecutionId ProcessExecutionId) : ICommand, IHaveProcessExecutionId;
