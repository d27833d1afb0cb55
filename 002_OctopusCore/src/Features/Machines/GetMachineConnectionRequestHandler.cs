/*
 * Answers a connection-status request for one deployment target. It loads the target by id,
 * fetches its communication logs, then builds a status resource from the target's optional health
 * record. The resource carries a self link and a link back to the machine, both resolved in the
 * target's space.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Machines.Diagnostics;
using Octopus.Core.Features.Machines.MessageContracts;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Routes.Api;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Machines;

public class GetMachineConnectionRequestHandler(
    IReadOnlyDocumentStore<DeploymentTarget, string> store,
    ICommunicationLogFactory logFactory) : IHandleRequest<GetMachineConnectionRequest, GetMachineConnectionResponse>
{
    async Task<GetMachineConnectionResponse> IHandleRequest<GetMachineConnectionRequest, GetMachineConnectionResponse>.Handle(GetMachineConnectionRequest request, CancellationToken cancellationToken)
    {
        // The loaded target is passed on to the status builder. The log lookup and every field of
        // the response come from this one object.
        var target = await store.GetAsync(request.Id.Value, cancellationToken);

        return new GetMachineConnectionResponse(await GetMachineConnectionStatus(target, cancellationToken));
    }

    /// <summary>
    /// Builds the resource's Id by prefixing the target id, so a target "Machines-1" gives
    /// "connectionstatus-Machines-1".
    /// </summary>
    async Task<MachineConnectionStatus> GetMachineConnectionStatus(DeploymentTarget source, CancellationToken cancellationToken)
    {
        var logs = await logFactory.GetLogs(source, cancellationToken);

        // These are the machine routes scoped to the target's space. Both links below resolve a
        // template from them with the target id as the id parameter.
        var machine = Route.Api.ForSpace(source.SpaceId).Machines;

        // When Health is null, CurrentTentacleVersion stays null, Status falls back to
        // MachineConnectionStatus.UnknownStatus and LastChecked becomes DateTimeOffset.MinValue,
        // so a never-checked target still yields a complete resource.
        return new MachineConnectionStatus
        {
            Id = "connectionstatus-" + source.Id,
            MachineId = source.Id,
            CurrentTentacleVersion = source.Health?.Version.ToString(),
            Status = source.Health?.Status.ToString() ?? MachineConnectionStatus.UnknownStatus,
            LastChecked = source.Health?.LastChecked ?? DateTimeOffset.MinValue,
            Logs = logs,
            Links = LinkCollection
                .Self(UrlTemplate.Resolve(machine.GetConnection, new { id = source.Id }))
                .Add("Machine", UrlTemplate.Resolve(machine.Get, new { id = source.Id }))
        };
    }
}
