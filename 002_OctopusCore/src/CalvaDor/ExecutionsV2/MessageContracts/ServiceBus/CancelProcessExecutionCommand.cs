using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Cancels the process execution of a server task that is being cancelled.
/// </summary>
public record CancelProcessExecutionCommand(
    ProcessExecutionId ProcessExecutionId,
    ServerTaskId ServerTaskId,
    SpaceId SpaceId) : ICommand, IHaveProcessExecutionId;
