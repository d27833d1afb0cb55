/*
 * Builds worker resources from worker models by copying their fields and mapping the endpoint
 * through the injected endpoint creator. It then applies Tentacle-specific endpoint properties and
 * attaches self and connection links. CreateMany applies Create to a list, one worker at a time.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Machines.DeploymentTargets.Mapping;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Workers.Mapping;

/// <summary>
/// Responsible for mapping a <see cref="Worker"/> to a <see cref="WorkerResource"/>.
/// </summary>
internal class CreateWorkerResourceFromWorker : ICreateWorkerResourceFromWorker
{
    /// <summary>
    /// Turns the worker's endpoint into its endpoint resource.
    /// </summary>
    private readonly ICreateEndpointResourceFromEndpoint endpointResourceCreator;

    public CreateWorkerResourceFromWorker(ICreateEndpointResourceFromEndpoint endpointResourceCreator)
    {
        this.endpointResourceCreator = endpointResourceCreator;
    }

    /// <summary>
    /// The endpoint is awaited inside the initializer, so the resource only exists once its
    /// endpoint is built.
    /// </summary>
    public async Task<WorkerResource> Create(Worker source, CancellationToken cancellationToken)
    {
        var resource = new WorkerResource
        {
            Id = source.Id,
            SpaceId = source.SpaceId,
            Name = source.Name,
            IsDisabled = source.IsDisabled,
            MachinePolicyId = source.MachinePolicyId,
            StatusSummary = source.StatusSummary,
            IsInProcess = source.IsInProcess,
            OperatingSystem = source.OperatingSystem,
            ShellName = source.ShellName,
            ShellVersion = source.ShellVersion,
            Slug = source.Slug,
            Architecture = source.Architecture,
            WorkerPoolIds = source.WorkerPoolIds,
            HasLatestCalamari = source.HasLatestCalamari,
            HealthStatus = source.GetMachineHealthStatusSummary(),

            Endpoint = await endpointResourceCreator.Create(source.Endpoint, cancellationToken)
        };

        // Runs after the initializer, so the properties it sets are applied on top of the copied
        // fields.
        MachineBasedResourceMapping.MapTentacleEndpointSpecificProperties(source, resource);

        var workerRoutes = Route.Api.ForSpace(source.SpaceId).Workers;
        // Both links resolve space-scoped worker routes with the worker's id: the Get route as
        // self and the GetConnection route as "Connection".
        resource.Links = LinkCollection.Self(UrlTemplate.Resolve(workerRoutes.Get, new { id = source.Id }))
                                       .Add("Connection", UrlTemplate.Resolve(workerRoutes.GetConnection, new { id = source.Id }));

        return resource;
    }

    /// <summary>
    /// Workers are mapped one after another, awaiting each, and the results land in an array in the
    /// same order as the input.
    /// </summary>
    public async Task<WorkerResource[]> CreateMany(IReadOnlyList<Worker> targets, CancellationToken cancellationToken)
    {
        var result = new WorkerResource[targets.Count];
        var idx = 0;

        foreach (var target in targets)
        {
            result[idx++] = await Create(target, cancellationToken);
        }

        return result;
    }
}
