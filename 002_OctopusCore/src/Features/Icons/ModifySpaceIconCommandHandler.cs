/*
 * Replaces a space's uploaded logo with a catalog icon. It loads the space by id, deletes any logo
 * attachment it points to, clears the logo, records the icon id and color, and saves the space.
 * The command's attributes have already checked the icon id and color format.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Icons.MessageContracts;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Icons
{
    public class ModifySpaceIconCommandHandler : IHandleCommand<ModifySpaceIconCommand, ModifySpaceIconResponse>
    {
        private readonly IAttachmentStore attachmentStore;
        private readonly IDocumentStore<Space, string> spaceDocumentStore;

        public ModifySpaceIconCommandHandler(IAttachmentStore attachmentStore, IDocumentStore<Space, string> spaceDocumentStore)
        {
            this.attachmentStore = attachmentStore;
            this.spaceDocumentStore = spaceDocumentStore;
        }
        
        public async Task<ModifySpaceIconResponse> Handle(ModifySpaceIconCommand command, CancellationToken cancellationToken)
        {
            var space = await spaceDocumentStore.GetAsync(command.SpaceId.Value, cancellationToken);
            // The key is read before the logo is cleared, so the attachment that is deleted is the
            // one the space had on arrival.
            var attachmentKey = space.LogoAttachmentKey;

            // A space with no logo attachment skips the delete but still goes through RemoveLogo
            // and ChangeIconLogo.
            if (attachmentKey != null)
            {
                attachmentStore.Delete(attachmentKey.Value);
            }
            
            // RemoveLogo runs before ChangeIconLogo, so the icon is set last; the project and
            // tenant handlers make only the second call.
            space.RemoveLogo();
            space.ChangeIconLogo(command.IconId, command.IconColor);
            await spaceDocumentStore.Update(space, cancellationToken);
            return new ModifySpaceIconResponse();
        }
    }
}
