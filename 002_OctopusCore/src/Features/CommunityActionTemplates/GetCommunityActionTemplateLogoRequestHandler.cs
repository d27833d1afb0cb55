/*
 * Serves the logo image of a community action template as a stream together with its MIME type.
 * Handle loads the template and GetLogo chooses the source. When the template says to use the
 * default, the built-in SVG bytes from LogoResources are returned. Otherwise the attachment named
 * by its logo key is returned with the stored MIME type. An attachment missing from the store
 * raises an Exception naming the key.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.CommunityActionTemplates.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.CommunityActionTemplates
{
    class GetCommunityActionTemplateLogoRequestHandler : IHandleRequest<GetCommunityActionTemplateLogoRequest, GetCommunityActionTemplateLogoResponse>
    {
        readonly IReadOnlyDocumentStore<CommunityActionTemplate, string> communityActionTemplateDocumentStore;
        readonly IAttachmentStore attachmentStore;

        public GetCommunityActionTemplateLogoRequestHandler(IReadOnlyDocumentStore<CommunityActionTemplate, string> communityActionTemplateDocumentStore, IAttachmentStore attachmentStore)
        {
            this.communityActionTemplateDocumentStore = communityActionTemplateDocumentStore;
            this.attachmentStore = attachmentStore;
        }

        public async Task<GetCommunityActionTemplateLogoResponse> Handle(GetCommunityActionTemplateLogoRequest request, CancellationToken cancellationToken)
        {
            var communityActionTemplate = await communityActionTemplateDocumentStore.GetAsync(request.Id, cancellationToken);
            return GetLogo(communityActionTemplate);
        }

        /// <summary>
        /// Takes the template through IHaveLogo, so only its logo members are used.
        /// </summary>
        GetCommunityActionTemplateLogoResponse GetLogo(IHaveLogo communityActionTemplate)
        {
            if (communityActionTemplate.ShouldUseDefault())
            {
                // Each call wraps the resource bytes in a new MemoryStream, so every response gets
                // its own stream positioned at the start.
                return new GetCommunityActionTemplateLogoResponse(new MemoryStream(LogoResources.DefaultLibraryTemplateLogo), "image/svg+xml");
            }

            // Reached only when ShouldUseDefault returned false; the ! only silences nullable
            // warnings, so the key and MIME type must be set whenever the default is not used.
            var logoKey = communityActionTemplate.LogoAttachmentKey!.Value;
            var logoMimeType = communityActionTemplate.LogoAttachmentMimeType!.Value;
            var file = attachmentStore.Get(logoKey);

            if (file == null)
            {
                throw new Exception("No attachment with key " + logoKey + " exists.");
            }

            return new GetCommunityActionTemplateLogoResponse(file, logoMimeType);
        }
    }
}
