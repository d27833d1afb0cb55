/*
 * Forces a full, blocking garbage collection of the server process, including one large object
 * heap compaction, once the access checker allows the caller to create a garbage collection
 * request.
 */
using System;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using Octopus.Core.Model.Server;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ServerStatus;

class TriggerGarbageCollectionCommandHandler : IHandleCommand<TriggerGarbageCollectionCommand, TriggerGarbageCollectionResponse>
{
    readonly IAccessChecker<SystemGarbageCollectionRequest> accessChecker;

    public TriggerGarbageCollectionCommandHandler(IAccessChecker<SystemGarbageCollectionRequest> accessChecker)
    {
        this.accessChecker = accessChecker;
    }

    public async Task<TriggerGarbageCollectionResponse> Handle(TriggerGarbageCollectionCommand command, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        var gcManualRequest = new SystemGarbageCollectionRequest("does-not-matter");
        accessChecker.AssertCanCreate(gcManualRequest);

        // CompactOnce applies only to the next blocking full collection; the runtime then resets
        // the mode to Default.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect();
        GC.WaitForPendingFinalizers();
        // The second collection reclaims objects whose finalizers ran during the wait; the first
        // collection could only queue those objects for finalization.
        GC.Collect();
        
        return new TriggerGarbageCollectionResponse();
    }
}
