/*
 * Lists the projects tied to one lifecycle, either directly through the project's own LifecycleId
 * or through any of its channels. The handler loads the lifecycle and collects the channels that
 * reference it by id or by name. It turns their project ids into a filter, queries projects
 * ordered by name, and hands them to the resource creator.
 */
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Lifecycles.MessageContracts;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Persistence;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;


namespace Octopus.Core.Features.Lifecycles;

public class GetProjectsByLifecycleRequestHandler : IHandleRequest<GetProjectsByLifecycleRequest, GetProjectsByLifecycleResponse>
{
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore;
    readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
    readonly ICreateProjectResourceFromProject resourceCreator;

    public GetProjectsByLifecycleRequestHandler(IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore,
        IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
        ICreateProjectResourceFromProject resourceCreator)
    {
        this.projectDocumentStore = projectDocumentStore;
        this.lifecycleDocumentStore = lifecycleDocumentStore;
        this.channelDocumentStore = channelDocumentStore;
        this.resourceCreator = resourceCreator;
    }

    public async Task<GetProjectsByLifecycleResponse> Handle(GetProjectsByLifecycleRequest request, CancellationToken cancellationToken)
    {
        // The null-forgiving operator only silences the compiler; no null check runs here.
        var lifecycleId = request.Id.Value!;
        var lifecycle = await lifecycleDocumentStore.GetAsync(lifecycleId, cancellationToken);

        var channels = await GetChannelsForLifecycle(lifecycle, cancellationToken);
        var projectIdsWhereChannelUsesLifecycle = channels.Select(x => x.ProjectId.Value).ToList();

        // A project matches on either condition, so a project whose own lifecycle differs is still
        // returned when one of its channels uses this lifecycle.
        var projects = await projectDocumentStore
            .Query()
            .Where(p => p.LifecycleId == lifecycleId || projectIdsWhereChannelUsesLifecycle.Contains(p.Id))
            .OrderBy(p => p.Name)
            .ToListAsync(cancellationToken);

        var resources = await resourceCreator.CreateMany(projects, cancellationToken);
        return new GetProjectsByLifecycleResponse(resources);
    }

    /// <summary>
    /// Two queries run because a channel's LifecycleId is compared both with the lifecycle's id and
    /// with its name, each passed through ToLifecycleIdOrName.
    /// </summary>
    async Task<IReadOnlyCollection<Channel>> GetChannelsForLifecycle(Lifecycle lifecycle, CancellationToken cancellationToken)
    {
        var channelsUsingLifecycleById = await channelDocumentStore.Query()
            .Where(channel => channel.LifecycleId == lifecycle.Id.ToLifecycleIdOrName())
            .ToListAsync(cancellationToken);

        var channelsUsingLifecycleByName = await channelDocumentStore.Query()
            .Where(channel => channel.LifecycleId == lifecycle.Name.ToLifecycleIdOrName())
            .ToListAsync(cancellationToken);

        // Union merges the two lists and drops channels that compare equal under Channel's
        // equality, keeping the order in which channels were first seen.
        return channelsUsingLifecycleById
            .Union(channelsUsingLifecycleByName)
            .ToList();
    }
}
