/*
 * Deletes a channel document by fetching it with the command's id and removing that loaded
 * instance from the store, then returns an empty response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Channels.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Channels;

public class DeleteChannelCommandV2Handler : IHandleCommand<DeleteChannelCommandV2, DeleteChannelResponseV2>
{
    readonly IDocumentStore<Model.Projects.Channel, string> channelDocumentStore;

    public DeleteChannelCommandV2Handler(IDocumentStore<Model.Projects.Channel,string> channelDocumentStore)
    {
        this.channelDocumentStore = channelDocumentStore;
    }

    public async Task<DeleteChannelResponseV2> Handle(DeleteChannelCommandV2 command,
        CancellationToken cancellationToken)
    {
        // Only Id is read for the lookup; the command's SpaceId and ProjectId play no part in
        // finding the document.
        var channel = await channelDocumentStore.GetAsync(command.Id.Value, cancellationToken);
        await channelDocumentStore.Remove(channel, cancellationToken);

        return new DeleteChannelResponseV2();
    }    
}
