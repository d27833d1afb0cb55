using CalvaDor.MessageContracts.Features.ServerTasks;
using NodaTime;
using NServiceBus;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// Sent delayed when a task is asked to cancel: if the task is still cancelling when it arrives,
/// the task is marked cancelled as of CancelledTime, the moment the cancel was requested.
/// </summary>
public class EnsureTaskIsCancelledCommand : ICommand
{
    public EnsureTaskIsCancelledCommand(ServerTaskId serverTaskId, Instant cancelledTime)
    {
        ServerTaskId = serverTaskId;
        CancelledTime = cancelledTime;
    }

    public ServerTaskId ServerTaskId { get; }
    public Instant CancelledTime { get; }
}
