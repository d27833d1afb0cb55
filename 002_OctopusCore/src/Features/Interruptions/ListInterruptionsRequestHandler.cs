using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Interruptions.MessageContracts;
using Octopus.Core.Mapping.Mappings.InterruptionMappings;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Interruptions;

/// <summary>
/// Lists a task's interruptions one page at a time, with the total count across all pages.
/// </summary>
public class ListInterruptionsRequestHandler : IHandleRequest<ListInterruptionsRequest, ListInterruptionsResponse>
{
    readonly IReadOnlyDocumentStore<Interruption, string> interruptionStore;
    readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskStore;
    readonly ICreateInterruptionResourceFromInterruption resourceCreator;

    public ListInterruptionsRequestHandler(
        IReadOnlyDocumentStore<Interruption, string> interruptionStore,
        IReadOnlyDocumentStore<ServerTask, string> serverTaskStore,
        ICreateInterruptionResourceFromInterruption resourceCreator)
    {
        this.interruptionStore = interruptionStore;
        this.serverTaskStore = serverTaskStore;
        this.resourceCreator = resourceCreator;
    }

    public async Task<ListInterruptionsResponse> Handle(ListInterruptionsRequest request, CancellationToken cancellationToken)
    {
        // Paging is applied before mapping, so only the requested page is turned into resources,
        // while the count still covers every match for the task.
        var (interruptions, count) = await interruptionStore
            .Query()
            .Where(x => x.TaskId == request.TaskId)
            .ToMappedResult(i => resourceCreator.Create(i), request.Paging)
            .WithCount(cancellationToken);

        return new ListInterruptionsResponse
        {
            Interruptions = interruptions,
            Count = count
        };
    }
}
