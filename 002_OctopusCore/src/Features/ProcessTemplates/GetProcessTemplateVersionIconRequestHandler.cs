/*
 * Returns an SVG stream to use as the icon of a process template version when requested from a
 * given space. The template's own icon is used only if the template is shared to that space and
 * the latest version matching the version mask has an icon. Otherwise, the built-in logo for the
 * process template action type is returned. If that logo also fails to load, the request ends with
 * a not-found exception.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ActionTemplates;
using Octopus.Core.Features.Icons;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using Octopus.Data;
using CalvaDor.Extensibility.Mediator;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.ProcessTemplates
{
    public class GetProcessTemplateVersionIconRequestHandler : IHandleRequest<GetProcessTemplateVersionIconRequest, GetProcessTemplateVersionIconResponse>
    {
        readonly IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore;
        readonly IIconLoader iconLoader;
        readonly IBuiltInActionTemplateLogoProvider builtInActionTemplateLogoProvider;
        readonly IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore;

        public GetProcessTemplateVersionIconRequestHandler(
            IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore,
            IIconLoader iconLoader,
            IBuiltInActionTemplateLogoProvider builtInActionTemplateLogoProvider,
            IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore)
        {
            this.processTemplateVersionDocumentStore = processTemplateVersionDocumentStore;
            this.iconLoader = iconLoader;
            this.builtInActionTemplateLogoProvider = builtInActionTemplateLogoProvider;
            this.processTemplateShareDocumentStore = processTemplateShareDocumentStore;
        }

        public async Task<GetProcessTemplateVersionIconResponse> Handle(GetProcessTemplateVersionIconRequest request, CancellationToken cancellationToken)
        {
            // The sharing check comes first, so an unshared space receives the generic logo rather
            // than the template's icon or an error.
            var isSharedToSpace = await processTemplateShareDocumentStore.GetIsSharedToSpace(request.Slug, request.SpaceId, cancellationToken);
            if (isSharedToSpace)
            {
                // This yields the latest version matching the mask, or null. The null-conditional
                // chain below sends both a missing version and a missing icon to the fallback.
                var processTemplateVersion = await processTemplateVersionDocumentStore.GetLatestByVersionMaskOrDefault(
                    request.Slug,
                    request.VersionMask,
                    cancellationToken);

                if (processTemplateVersion?.ProcessTemplate?.Icon != null)
                {
                    // The icon bytes from the loader are wrapped in a fresh MemoryStream, so each
                    // response gets its own stream positioned at the start.
                    var stream = new MemoryStream(iconLoader.GetIconData(processTemplateVersion.ProcessTemplate.Icon));
                    return new GetProcessTemplateVersionIconResponse(stream, "image/svg+xml");
                }
            }

            // The fallback logo is looked up by the process template action type name, the same
            // for every template.
            var icon = await builtInActionTemplateLogoProvider.GetLogo(SpecialVariables.Action.ProcessTemplate.ActionTypeName, cancellationToken);

            // Only a success result carries a stream. Any other result falls through to the
            // exception.
            if (icon is ISuccessResult<Stream> successIcon)
            {
                return new GetProcessTemplateVersionIconResponse(successIcon.Value, "image/svg+xml");
            }

            throw new EntityNotFoundException("Couldn't load icon for the given process template version.");
        }
    }
}
