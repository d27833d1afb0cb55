/*
 * Looks up one channel of a project by the channel's name and returns it as a channel resource.
 * The project is fetched by name through the mediator, and its Id then narrows the channel query.
 * A missing channel raises a not-found error, and a found channel is converted by the injected
 * resource creator.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Channels.Mapping;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace Octopus.Core.Features.Projects.Channels;

class GetProjectChannelByNameRequestHandler : IHandleRequest<GetProjectChannelByNameRequest, GetProjectChannelByNameResponse>
{
    readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
    readonly IMediator mediator;
    readonly ICreateChannelResourceFromChannel channelResourceCreator;

    public GetProjectChannelByNameRequestHandler(IReadOnlyDocumentStore<Channel, string> channelDocumentStore, IMediator mediator, ICreateChannelResourceFromChannel channelResourceCreator)
    {
        this.channelDocumentStore = channelDocumentStore;
        this.mediator = mediator;
        this.channelResourceCreator = channelResourceCreator;
    }

    public async Task<GetProjectChannelByNameResponse> Handle(GetProjectChannelByNameRequest request, CancellationToken cancellationToken)
    {
        // The project has to be resolved first because channels are stored against the project's
        // Id, not its name.
        var project = (await mediator.Request(new GetProjectByNameRequest(request.OwnerName), cancellationToken)).Resource;

        // The match needs both the converted project Id and an exact name equality, so same-named
        // channels in other projects are ignored.
        var channel = await channelDocumentStore.Query()
            .Where(c => c.ProjectId == project.Id.ToProjectId() && c.Name == request.Name.Value)
            .FirstOrDefaultAsync(cancellationToken);

        // When no channel matches, the exception is tagged with the Channel entity type and the
        // requested ChannelName so callers can tell what was missing.
        if (channel is null)
            throw new EntityNotFoundException($"Channel named '{request.Name}' within project '{project.Name}' was not found.")
                .WithEntityType<Channel>()
                .WithEntityName<ChannelName>(request.Name);

        // Mapping to the response resource is left to the injected creator.
        var resource = await channelResourceCreator.Create(channel, cancellationToken);

        return new GetProjectChannelByNameResponse(resource);
    }
}
