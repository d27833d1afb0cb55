/*
 * Declares the hooks a V2 execution uses to record its lifecycle: pausing, completing at a given
 * NodaTime instant, and raising started-or-resumed and cancelled events.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.V2;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.V2;

#nullable disable

/*
 * Required to be public by api extension assembly.
 */
public interface IFROZEN_ExecutionUpdatingStrategy
{
    Task Pause(CancellationToken cancellationToken);
    Task CompleteExecution(NodaTime.Instant timestamp, CancellationToken cancellationToken);
    Task RaiseStartedOrResumedEvent(CancellationToken cancellationToken);
    Task RaiseCancelledEvent(CancellationToken cancellationToken);
}
#nullable restore
