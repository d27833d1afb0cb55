/*
 * Sets a space's logo from an uploaded file. Unsupported images are rejected first. The image is
 * then stored under a new attachment key, the space is updated to point at it, and any previous
 * logo is deleted last.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Spaces.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using Octopus.Core.Util;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Spaces
{
    public class SetSpaceLogoCommandHandler : IHandleCommand<SetSpaceLogoCommand, SetSpaceLogoResponse>
    {
        readonly IDocumentStore<Model.Spaces.Space, string> spaceStore;
        readonly IAttachmentStore attachmentStore;

        public SetSpaceLogoCommandHandler(IDocumentStore<Model.Spaces.Space, string> spaceStore, IAttachmentStore attachmentStore)
        {
            this.spaceStore = spaceStore;
            this.attachmentStore = attachmentStore;
        }

        public async Task<SetSpaceLogoResponse> Handle(SetSpaceLogoCommand command, CancellationToken cancellationToken)
        {
            var logo = command.Logo;
            var imageFormat = ImageFormatDetection.GetContentType(logo.OpenStream());
            // A null format means detection failed, so nothing is stored and the space is left
            // unchanged.
            if (imageFormat == null)
                throw new DomainException("Invalid or unsupported image provided.");

            var space = await spaceStore.GetAsync(command.Id.Value, cancellationToken);
            var key = new LogoAttachmentKey(AttachmentKeyGenerator.For(space, true));
            // The detected format is lower-cased into a MIME type, so a format of "PNG" becomes
            // "image/png".
            var mimeType = new LogoAttachmentMimeType("image/" + imageFormat.ToLowerInvariant());
            var previousLogo = space.LogoAttachmentKey;

            // A second OpenStream call supplies the bytes to store instead of reusing the stream
            // given to format detection.
            attachmentStore.Put(key.Value, logo.OpenStream());
            space.ChangeLogo(key, mimeType);
            await spaceStore.Update(space, cancellationToken);

            // This runs after the update, so the old attachment is removed only once the saved
            // space no longer references it. If Update throws, the previous logo stays.
            if (previousLogo != null) attachmentStore.Delete(previousLogo.Value);


            return new SetSpaceLogoResponse();
        }
    }
}
