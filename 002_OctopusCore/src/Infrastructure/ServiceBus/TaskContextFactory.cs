using System.Threading;
using Octopus.Core.ExecutionsV2.ServerTasks;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Tasks;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Infrastructure.ServiceBus;

// Allows NSB behaviours to configure the TaskContext which will be active over the scope of the Message Handler
// We need this as NSB does not natively support server task context, need to handle it ourselves.
public class TaskContextFactory
{
    private ServerTaskId serverTaskId;
    /// <summary>
    /// Defaults to None so a context built before configuration would not be cancellable, though
    /// Build throws in that case anyway.
    /// </summary>
    private CancellationToken cancellationToken = CancellationToken.None;

    public void ConfigureServerTaskContext(ServerTaskId serverTaskId, CancellationToken cancellationToken)
    {
        this.serverTaskId = serverTaskId;
        this.cancellationToken = cancellationToken;
    }
    
    /// <summary>
    /// Must be called only after ConfigureServerTaskContext; otherwise it throws.
    /// </summary>
    public ITaskContext Build()
    {
        if (serverTaskId == null)
        {
            throw new DomainException("Cannot build a task context when none has been configured.");
        }

        // NOTE: You can not build new TaskContexts for each handler that is invoked, they must be built once per message.
        // There can be many handlers per message.
        return new ResilientTaskContext(serverTaskId, cancellationToken);
    }
}
