using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using NServiceBus;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// Moves the server task that the correlation id names into the given state.
/// </summary>
public class UpdateTaskStateCommand : ICommand
{
    public UpdateTaskStateCommand(CorrelationId correlationId, TaskState state)
    {
        CorrelationId = correlationId;
        State = state;
    }

    public CorrelationId CorrelationId { get; }
    public TaskState State { get; }
}
