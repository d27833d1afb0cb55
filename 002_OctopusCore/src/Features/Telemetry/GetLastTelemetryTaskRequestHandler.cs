/*
 * Finds the most recent telemetry-sending server task. It queries the read-only server task store
 * for tasks whose Name is exactly "SendTelemetry", sorts them by StartTime with the newest first,
 * and takes the first one. A match is turned into a task resource by the injected creator. If
 * nothing matches, the response's Task is null.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Features.Telemetry.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Telemetry;

public class GetLastTelemetryTaskRequestHandler: IHandleRequest<GetLastTelemetryTaskRequest, GetLastTelemetryTaskResponse>
{
    private readonly IReadOnlyDocumentStore<Model.ServerTasks.ServerTask, string> serverTaskDocumentStore;
    private readonly ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator;

    public GetLastTelemetryTaskRequestHandler(
        IReadOnlyDocumentStore<Model.ServerTasks.ServerTask, string> serverTaskDocumentStore,
        ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator
    )
    {
        this.serverTaskDocumentStore = serverTaskDocumentStore;
        this.taskResourceFromServerTaskCreator = taskResourceFromServerTaskCreator;
    }
    
    public async Task<GetLastTelemetryTaskResponse> Handle(GetLastTelemetryTaskRequest request, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        var serverTask = serverTaskDocumentStore.Query()
            .Where(t => t.Name == "SendTelemetry")
            .OrderByDescending(t => t.StartTime)
            .FirstOrDefault();

        // Create runs only when a task was found. When there is no match, the creator is skipped
        // and the response carries null instead of failing.
        var taskResource = serverTask is not null
            ? await taskResourceFromServerTaskCreator.Create(serverTask, cancellationToken)
            : null;
        
        return new GetLastTelemetryTaskResponse {Task = taskResource};
    }
}
