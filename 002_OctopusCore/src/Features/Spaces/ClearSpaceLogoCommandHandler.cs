using Octopus.Core.Features.Spaces.MessageContracts;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Spaces;

/// <summary>
/// Removes a space's logo and returns an empty response.
/// </summary>
public class ClearSpaceLogoCommandHandler : IHandleCommand<ClearSpaceLogoCommand, ClearSpaceLogoResponse>
{
    readonly IDocumentStore<Space, string> spaceStore;
    readonly IAttachmentStore attachmentStore;

    public ClearSpaceLogoCommandHandler(IDocumentStore<Space, string> spaceStore, IAttachmentStore attachmentStore)
    {
        this.spaceStore = spaceStore;
        this.attachmentStore = attachmentStore;
    }

    /// <summary>
    /// Handles the clear space logo command by removing the logo attachment from the attachment
    /// store and clearing the logo attachment key on the space record.
    /// </summary>
    public async Task<ClearSpaceLogoResponse> Handle(ClearSpaceLogoCommand command, CancellationToken cancellationToken)
    {
        var space = await spaceStore.GetAsync(command.SpaceId.Value, cancellationToken);

        // With no logo, only the delete is skipped; the record is still updated, so clearing an
        // unset logo succeeds.
        if (space.LogoAttachmentKey != null)
        {
            // The stored file is removed before the record changes, so if the update fails the
            // record can still point at a key whose file is gone.
            attachmentStore.Delete(space.LogoAttachmentKey.Value);
        }

        space.RemoveLogo();
        await spaceStore.Update(space, cancellationToken);

        return new ClearSpaceLogoResponse();
    }
}
