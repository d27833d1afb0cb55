/*
 * Handles the older delete-channel command by turning it into the V2 delete command. It loads the
 * stored channel to find the project it belongs to, then sends DeleteChannelCommandV2 through the
 * mediator and returns an empty response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Channels.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace Octopus.Core.Features.Channels;

public class DeleteChannelCommandHandler : IHandleCommand<DeleteChannelCommand, DeleteChannelResponse>
{
    readonly IDocumentStore<Model.Projects.Channel, string> channelDocumentStore;
    readonly IMediator mediator;

    public DeleteChannelCommandHandler(IDocumentStore<Model.Projects.Channel,
        string> channelDocumentStore,
        IMediator mediator)
    {
        this.channelDocumentStore = channelDocumentStore;
        this.mediator = mediator;
    }

    public async Task<DeleteChannelResponse> Handle(DeleteChannelCommand command,
        CancellationToken cancellationToken)
    {
        // The incoming command carries only the space and channel ids, but the V2 command also
        // needs the project id, so the channel is loaded here first.
        var channel = await channelDocumentStore.GetAsync(command.Id.Value, cancellationToken);
        var deleteCommand = new DeleteChannelCommandV2(command.SpaceId, channel.ProjectId, channel.Id.ToChannelId());
        // The V2 response is awaited but discarded; callers of this older command always get an
        // empty DeleteChannelResponse.
        await mediator.Do<DeleteChannelCommandV2, DeleteChannelResponseV2>(deleteCommand, cancellationToken);

        return new DeleteChannelResponse();
    }    
}
