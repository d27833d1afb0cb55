using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Raised by a process execution once it is finished with, asking for its stored execution state
/// to be deleted.
/// </summary>
public record DeleteProcessExecutionSideEffect(ProcessExecutionId ProcessExecutionId) : ISideEffect, IHaveProcessExecutionId;
