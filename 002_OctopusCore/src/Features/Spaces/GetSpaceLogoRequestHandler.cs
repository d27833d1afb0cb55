/*
 * Produces a space's logo as a byte array plus MIME type. Handle loads the space, and GetLogo
 * picks the source in a fixed order: first a built-in icon named by the space's Icon, then an
 * uploaded attachment, then a bundled default image. Icon and attachment data arrive as streams
 * and pass through StreamToBytes, so every branch returns bytes rather than an open stream.
 */
using System.IO;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Icons;
using Octopus.Core.Features.Spaces.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Spaces
{
    class GetSpaceLogoRequestHandler : IHandleRequest<GetSpaceLogoRequest, GetSpaceLogoResponse>
    {
        readonly IReadOnlyDocumentStore<Space, string> spaceDocumentStore;
        readonly IIconLoader iconLoader;
        readonly IAttachmentStore attachmentStore;

        public GetSpaceLogoRequestHandler(IReadOnlyDocumentStore<Space, string> spaceDocumentStore,
            IIconLoader iconLoader,
            IAttachmentStore attachmentStore)
        {
            this.spaceDocumentStore = spaceDocumentStore;
            this.iconLoader = iconLoader;
            this.attachmentStore = attachmentStore;
        }

        public async Task<GetSpaceLogoResponse> Handle(GetSpaceLogoRequest request, CancellationToken cancellationToken)
        {
            //Access permitted at pipeline level
            var space = await spaceDocumentStore.AsUserWithAllPermissions().GetAsync(request.ID.Value, cancellationToken);
            return await GetLogo(space, cancellationToken);
        }

        async Task<GetSpaceLogoResponse> GetLogo(IHaveIconLogo space, CancellationToken cancellationToken)
        {
            Stream data;
            string mimeType;

            // The icon check comes first, so a space with both an icon and an uploaded logo is
            // served the icon as SVG.
            if (space.HasIconLogo())
            {
                data = new MemoryStream(iconLoader.GetIconData(space.Icon!));
                mimeType = "image/svg+xml";

                return new GetSpaceLogoResponse(await StreamToBytes(data, cancellationToken), mimeType);
            }

            if (space.HasLogo())
            {
                // The using declaration disposes the attachment stream when GetLogo returns, which
                // is after the awaited copy has read it fully into bytes.
                using var attachmentData = attachmentStore.Get(space.LogoAttachmentKey.Value);
                data = attachmentData;
                mimeType = space.LogoAttachmentMimeType.Value;

                return new GetSpaceLogoResponse(await StreamToBytes(data, cancellationToken), mimeType);
            }

            // fallback to a default image if no logo is set
            return new GetSpaceLogoResponse(LogoResources.DefaultSpaceLogo, "image/svg+xml");

        }

        /// <summary>
        /// Copies the stream from its current position into a memory buffer and returns a new array
        /// holding those bytes.
        /// </summary>
        async Task<byte[]> StreamToBytes(Stream stream, CancellationToken cancellationToken)
        {
            using var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream, cancellationToken);

            return memoryStream.ToArray();
        }
    }
}
