/*
 * Finds the logo image for an action template, optionally at a given version, by trying sources in
 * a fixed order and returning the first stream found together with its MIME type. The built-in
 * provider is asked first, by type or id and version. Next the template or version record is
 * loaded, falling back to an unversioned lookup, and its own attachment is tried. If that fails, a
 * version falls back to its current template's attachment, and a non-version record based on a
 * community template falls back to the community template's attachment. The last source is a
 * built-in logo looked up by action type; if that fails as well, an EntityNotFoundException is
 * thrown.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ActionTemplates;

public class GetActionTemplateVersionLogoRequestHandler : IHandleRequest<GetActionTemplateVersionLogoRequest, GetActionTemplateVersionLogoResponse>
{
    readonly IReadOnlyDocumentStore<CommunityActionTemplate, string> communityActionTemplateStore;
    readonly IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore;
    readonly IAttachmentStore attachmentStore;
    readonly ActionTemplateVersionFinder actionTemplateVersionFinder;
    readonly IBuiltInActionTemplateLogoProvider builtInActionTemplateLogoProvider;

    public GetActionTemplateVersionLogoRequestHandler(
        IReadOnlyDocumentStore<CommunityActionTemplate, string> communityActionTemplateStore,
        IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore,
        IAttachmentStore attachmentStore,
        ActionTemplateVersionFinder actionTemplateVersionFinder,
        IBuiltInActionTemplateLogoProvider builtInActionTemplateLogoProvider)
    {
        this.communityActionTemplateStore = communityActionTemplateStore;
        this.actionTemplateDocumentStore = actionTemplateDocumentStore;
        this.attachmentStore = attachmentStore;
        this.actionTemplateVersionFinder = actionTemplateVersionFinder;
        this.builtInActionTemplateLogoProvider = builtInActionTemplateLogoProvider;
    }

    public async Task<GetActionTemplateVersionLogoResponse> Handle(GetActionTemplateVersionLogoRequest request, CancellationToken cancellationToken)
    {
        //was it built in, we do that first as there a lot of things that are build in won't have a value provided to us.
        if (await builtInActionTemplateLogoProvider.GetLogoForMajorWithLatestFallback(request.TypeOrId.Value, request.Version, cancellationToken) is Octopus.Data.ISuccessResult<Stream> builtInLogo)
            return new GetActionTemplateVersionLogoResponse(builtInLogo.Value, "image/svg+xml");

        // This is null only when both the versioned and the unversioned lookups found nothing; a
        // null skips the attachment check below and is rejected by the switch.
        var actionTemplateOrVersion = await GetActionTemplateVersionWithLatestFallback(request.TypeOrId, request.Version, cancellationToken);

        //first try the latest for a template
        if (actionTemplateOrVersion?.LogoAttachmentKey != null && actionTemplateOrVersion.LogoAttachmentMimeType != null)
        {
            var actionTemplateLogo = attachmentStore.Get(actionTemplateOrVersion.LogoAttachmentKey.Value);
            if (actionTemplateLogo != null)
                return new GetActionTemplateVersionLogoResponse(actionTemplateLogo, actionTemplateOrVersion.LogoAttachmentMimeType.Value);
        }

        switch (actionTemplateOrVersion)
        {
            case null:
                // Throwing here also means actionTemplateOrVersion is non-null wherever ActionType
                // is read after the switch.
                throw new EntityNotFoundException($"The provided action template '{request.TypeOrId}' was not found");
            case ActionTemplateVersion versionInfo:
            {
                //so a version was provided, but the version didn't have a logo to show, so lets grab the latest logo, and if it exists, show that
                var currentActionTemplate = await actionTemplateDocumentStore.GetAsync(versionInfo.LatestActionTemplateId, cancellationToken);
                // The current template is reached through the version's LatestActionTemplateId,
                // and its MIME type must be present before its stream is returned.
                if (currentActionTemplate.LogoAttachmentKey != null)
                {
                    var stream = attachmentStore.Get(currentActionTemplate.LogoAttachmentKey.Value);
                    if (stream != null && currentActionTemplate?.LogoAttachmentMimeType != null)
                        return new GetActionTemplateVersionLogoResponse(stream, currentActionTemplate.LogoAttachmentMimeType.Value);
                }

                break;
            }
            // Any non-null record that is not an ActionTemplateVersion reaches this branch.
            default:
            {
                //not a special version, so they asked for the latest and we didn't find one, so lets see if the template was  community template, and get the attachment from there
                if (actionTemplateOrVersion.IsBasedOnCommunityTemplate())
                {
                    var communityTemplate = await communityActionTemplateStore.GetAsync(actionTemplateOrVersion.CommunityActionTemplateId, cancellationToken);

                    if (communityTemplate?.LogoAttachmentKey != null)
                    {
                        var communityLogo = attachmentStore.Get(communityTemplate.LogoAttachmentKey.Value);
                        if (communityLogo != null)
                            if (communityTemplate?.LogoAttachmentMimeType != null)
                                return new GetActionTemplateVersionLogoResponse(communityLogo, communityTemplate.LogoAttachmentMimeType.Value);
                    }
                }

                break;
            }
        }

        //check to see if we have a built in logo
        if (await builtInActionTemplateLogoProvider.GetLogo(actionTemplateOrVersion.ActionType, cancellationToken) is Octopus.Data.ISuccessResult<Stream> finalTreatmentLogo)
            return new GetActionTemplateVersionLogoResponse(finalTreatmentLogo.Value, "image/svg+xml");

        throw new EntityNotFoundException($"Logo for action type '{actionTemplateOrVersion.ActionType}' was not found.");
    }

    /// <summary>
    /// Tries the requested version first and, if the finder returns null, repeats the lookup with a
    /// null version; both calls use FindWithAllPermissions. Example: if version 3 is missing, the
    /// second call decides the result.
    /// </summary>
    async Task<IActionTemplate> GetActionTemplateVersionWithLatestFallback(ActionTemplateId id, int? version, CancellationToken cancellationToken)
    {
        return await actionTemplateVersionFinder.FindWithAllPermissions(id, version, cancellationToken) ??
               await actionTemplateVersionFinder.FindWithAllPermissions(id, null, cancellationToken);
    }
}
