/*
 * Resolves a logo for a value that may be an action template id or an action type, trying sources
 * in a fixed order. First a built-in logo for the value as given, then the stored template's own
 * logo attachment, then the logo of the community template it is based on, and last a built-in
 * logo for the template's action type. The first source that yields a stream wins. Built-ins are
 * labelled image/svg+xml and attachments use their stored MIME type. An unknown template, or a
 * known one where every source fails, raises EntityNotFoundException.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Data;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ActionTemplates;

public class GetActionTemplateLogoRequestV2Handler : IHandleRequest<GetActionTemplateLogoRequestV2, GetActionTemplateLogoResponseV2>
{
    readonly IReadOnlyDocumentStore<CommunityActionTemplate, string> communityActionTemplateStore;
    readonly IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore;
    readonly IAttachmentStore attachmentStore;
    readonly IBuiltInActionTemplateLogoProvider builtInActionTemplateLogoProvider;

    public GetActionTemplateLogoRequestV2Handler(IReadOnlyDocumentStore<CommunityActionTemplate, string> communityActionTemplateStore,
        IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore,
        IAttachmentStore attachmentStore,
        IBuiltInActionTemplateLogoProvider builtInActionTemplateLogoProvider
    )
    {
        this.communityActionTemplateStore = communityActionTemplateStore;
        this.actionTemplateDocumentStore = actionTemplateDocumentStore;
        this.attachmentStore = attachmentStore;
        this.builtInActionTemplateLogoProvider = builtInActionTemplateLogoProvider;
    }

    public async Task<GetActionTemplateLogoResponseV2> Handle(GetActionTemplateLogoRequestV2 request, CancellationToken cancellationToken)
    {
        // Checked before any store lookup, so a plain action type with a built-in logo resolves
        // even when no template with that id exists.
        if (await builtInActionTemplateLogoProvider.GetLogo(request.IdOrActionType, cancellationToken) is ISuccessResult<Stream> successResult)
        {
            return new GetActionTemplateLogoResponseV2(successResult.Value, "image/svg+xml");
        }

        // May be null; that case is only rejected after the attachment check below, which the
        // null-conditional operator skips.
        var latestActionTemplate = await GetLatestActionTemplate(request.IdOrActionType, cancellationToken);

        // Both key and MIME type are required; a template with a key but no type falls through to
        // the later sources.
        if (latestActionTemplate?.LogoAttachmentKey != null && latestActionTemplate.LogoAttachmentMimeType != null)
        {
            var attachmentStream = attachmentStore.Get(latestActionTemplate.LogoAttachmentKey.Value);

            // A null stream from the attachment store also falls through to the next source
            // instead of failing.
            if (attachmentStream != null)
            {
                return new GetActionTemplateLogoResponseV2(attachmentStream, latestActionTemplate.LogoAttachmentMimeType.Value);
            }
        }

        if (latestActionTemplate == null)
        {
            throw new EntityNotFoundException($"The provided action template '{request.IdOrActionType}' was not found");
        }

        if (latestActionTemplate.IsBasedOnCommunityTemplate())
        {
            // A null community template, or one lacking a key, a stream or a MIME type, leads on
            // to the built-in fallback below.
            var communityActionTemplate = await communityActionTemplateStore.GetAsync(latestActionTemplate.CommunityActionTemplateId, cancellationToken);

            if (communityActionTemplate?.LogoAttachmentKey != null)
            {
                var attachmentStream = attachmentStore.Get(communityActionTemplate.LogoAttachmentKey.Value);

                if (attachmentStream != null && communityActionTemplate?.LogoAttachmentMimeType != null)
                {
                    return new GetActionTemplateLogoResponseV2(attachmentStream, communityActionTemplate.LogoAttachmentMimeType.Value);
                }
            }
        }

        // Keyed by the template's ActionType rather than the requested value, so a template
        // without any stored logo still gets its type's built-in logo.
        if (await builtInActionTemplateLogoProvider.GetLogo(latestActionTemplate.ActionType, cancellationToken) is ISuccessResult<Stream> successResult2)
        {
            return new GetActionTemplateLogoResponseV2(successResult2.Value, "image/svg+xml");
        }

        throw new EntityNotFoundException($"Logo for action type '{latestActionTemplate.ActionType}' was not found.");
    }

    /// <summary>
    /// Null is the not-found result that Handle checks before throwing EntityNotFoundException.
    /// </summary>
    async Task<ActionTemplate> GetLatestActionTemplate(string id, CancellationToken cancellationToken)
    {
        return await actionTemplateDocumentStore.AsUserWithAllPermissions().GetOrNullAsync(id, cancellationToken);
    }
}
