/*
 * Builds the connection status view of a worker. Handle loads the worker by id and passes it to
 * MapToConnectionStatus, which combines the worker's last health snapshot, its communication logs
 * and links to the connection and machine routes. MapToConnectionStatus is public and takes an
 * already loaded worker, so it can be called without going through Handle.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Features.Machines.Diagnostics;
using Octopus.Core.Features.Workers.MessageContracts;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Machines.Workers;

public class GetWorkerConnectionStatusRequestHandler : IHandleRequest<GetWorkerConnectionStatusRequest, GetWorkerConnectionStatusResponse>
{
    readonly IReadOnlyDocumentStore<Model.Machines.Workers.Worker, string> workerDocumentStore;
    readonly ICommunicationLogFactory logFactory;

    public GetWorkerConnectionStatusRequestHandler(IReadOnlyDocumentStore<Model.Machines.Workers.Worker, string> workerDocumentStore, ICommunicationLogFactory logFactory)
    {
        this.workerDocumentStore = workerDocumentStore;
        this.logFactory = logFactory;
    }

    public async Task<GetWorkerConnectionStatusResponse> Handle(GetWorkerConnectionStatusRequest request, CancellationToken cancellationToken)
    {
        // GetAsync is used and no null check follows, so a missing worker is handled however the
        // store treats it.
        var machine = await workerDocumentStore.GetAsync(request.Id.Value, cancellationToken);

        return new GetWorkerConnectionStatusResponse(await MapToConnectionStatus(machine, cancellationToken));
    }

    public async Task<MachineConnectionStatus> MapToConnectionStatus(Model.Machines.Workers.Worker worker, CancellationToken cancellationToken)
    {
        // Health can be null. In that case the version is null, Status becomes
        // MachineConnectionStatus.UnknownStatus and LastChecked becomes DateTimeOffset.MinValue.
        var lastHealth = worker.Health;
        var logs = await logFactory.GetLogs(worker, cancellationToken);

        var workerRoutes = Route.Api.ForSpace(worker.SpaceId).Workers;

        var resource = new MachineConnectionStatus
        {
            Id = $"connectionstatus-{worker.Id}",
            MachineId = worker.Id,
            CurrentTentacleVersion = lastHealth?.Version.ToString(),
            Status = lastHealth?.Status.ToString() ?? MachineConnectionStatus.UnknownStatus,
            LastChecked = lastHealth?.LastChecked ?? DateTimeOffset.MinValue,
            Logs = logs.ToList(),
            Links = LinkCollection.Self(UrlTemplate.Resolve(workerRoutes.GetConnection, new { Id = worker.Id }))
                .Add(CommonResourceLinks.Machine, UrlTemplate.Resolve(workerRoutes.Get, new { Id = worker.Id }))
        };
        return resource;
    }
}
