/*
 * Serves the icon image for a process template version. When the template is shared to the
 * requesting space, the latest version matching the version mask supplies its own icon. Otherwise,
 * or when that version has no icon, the built-in logo for the process template action type is
 * returned. Both paths report the content type as SVG. A not-found error results when the toggle
 * is off or when neither source yields an image.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using Octopus.Core.Features.Icons;
using Octopus.Core.Features.ActionTemplates;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Data;
using CalvaDor.Extensibility.Mediator;
using Octopus.Variables.Special;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff
{
    public class GetProcessTemplateVersionIconBffRequestHandler : IHandleRequest<GetProcessTemplateVersionIconBffRequest, GetProcessTemplateVersionIconBffResponse>
    {
        readonly BlueprintsFeatureToggle blueprintsFeatureToggle;
        readonly IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore;
        readonly IIconLoader iconLoader;
        readonly IBuiltInActionTemplateLogoProvider builtInActionTemplateLogoProvider;
        readonly IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore;

        public GetProcessTemplateVersionIconBffRequestHandler(
            BlueprintsFeatureToggle blueprintsFeatureToggle,
            IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore,
            IIconLoader iconLoader,
            IBuiltInActionTemplateLogoProvider builtInActionTemplateLogoProvider,
            IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore)
        {
            this.blueprintsFeatureToggle = blueprintsFeatureToggle;
            this.processTemplateVersionDocumentStore = processTemplateVersionDocumentStore;
            this.iconLoader = iconLoader;
            this.builtInActionTemplateLogoProvider = builtInActionTemplateLogoProvider;
            this.processTemplateShareDocumentStore = processTemplateShareDocumentStore;
        }

        public async Task<GetProcessTemplateVersionIconBffResponse> Handle(GetProcessTemplateVersionIconBffRequest request, CancellationToken cancellationToken)
        {
            var isBlueprintsEnabled = await blueprintsFeatureToggle.IsEnabled(cancellationToken);

            if (!isBlueprintsEnabled)
                throw new EntityNotFoundException();

            // The share check only gates the template's own icon. A template not shared to this
            // space still gets the generic logo below rather than an error.
            var isSharedToSpace = await processTemplateShareDocumentStore.GetIsSharedToSpace(request.Slug, request.SpaceId, cancellationToken);
            if (isSharedToSpace)
            {
                var processTemplateVersion = await processTemplateVersionDocumentStore.GetLatestByVersionMaskOrDefault(request.Slug, request.VersionMask, cancellationToken);
                // The null-conditional chain covers three cases: no version matching the mask, a
                // version without a template, and a template without an icon. Each of them falls
                // through to the built-in logo.
                if (processTemplateVersion?.ProcessTemplate?.Icon != null)
                {
                    // The icon bytes are wrapped in a new MemoryStream, and the content type is
                    // fixed to SVG without inspecting the bytes.
                    return new GetProcessTemplateVersionIconBffResponse(new MemoryStream(iconLoader.GetIconData(processTemplateVersion.ProcessTemplate.Icon)), "image/svg+xml");
                }
            }

            // Only a success result from the logo provider is used. Any other result skips to the
            // exception below.
            if (await builtInActionTemplateLogoProvider.GetLogo(SpecialVariables.Action.ProcessTemplate.ActionTypeName, cancellationToken) is ISuccessResult<Stream> actionTemplateLogoFileResult)
            {
                return new GetProcessTemplateVersionIconBffResponse(actionTemplateLogoFileResult.Value, "image/svg+xml");
            }

            throw new EntityNotFoundException("Couldn't load process template version icon.");
        }
    }
}
