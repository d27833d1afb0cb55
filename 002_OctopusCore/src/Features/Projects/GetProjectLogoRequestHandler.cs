/*
 * Returns a project's logo as bytes plus a MIME type, choosing among three sources in order. A
 * built-in default SVG is used when the project has neither an icon nor an uploaded logo.
 * Otherwise the icon data comes from the icon loader, or failing that the uploaded attachment is
 * read from the attachment store.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Icons;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects;

public class GetProjectLogoRequestHandler : IHandleRequest<GetProjectLogoRequest, GetProjectLogoResponse>
{
    readonly IIconLoader iconLoader;
    readonly IAttachmentStore attachmentStore;
    readonly IReadOnlyDocumentStore<Project, string> projectStore;

    public GetProjectLogoRequestHandler(
        IIconLoader iconLoader,
        IAttachmentStore attachmentStore,
        IReadOnlyDocumentStore<Project, string> projectStore)
    {
        this.iconLoader = iconLoader;
        this.attachmentStore = attachmentStore;
        this.projectStore = projectStore;
    }

    public async Task<GetProjectLogoResponse> Handle(GetProjectLogoRequest request, CancellationToken cancellationToken)
    {
        IHaveIconLogo model = await projectStore.GetAsync(request.Id.Value, cancellationToken);

        // This check comes first, so a project with neither an icon nor an uploaded logo gets the
        // default SVG instead of an error.
        if (ShouldUseTemporaryStaticLogo(model))
        {
            return new GetProjectLogoResponse(LogoResources.DefaultProjectLogo, "image/svg+xml");
        }

        // An icon takes priority over an uploaded logo when both are set.
        if (model.HasIconLogo())
        {
            return new GetProjectLogoResponse(iconLoader.GetIconData(model.Icon), "image/svg+xml");
        }

        if (model.HasLogo())
        {
            // The null-forgiving operators here and on the MIME type rely on HasLogo being true
            // only when both values are set.
            var key = model.LogoAttachmentKey!.Value;
            using Stream? logoFile = attachmentStore.Get(key);
            if (logoFile == null)
                throw new EntityNotFoundException("No attachment with key " + key + " exists.");

            return new GetProjectLogoResponse(AsBytes(logoFile), model.LogoAttachmentMimeType!.Value);
        }

        throw new InvalidOperationException("Logo does not exist.");
    }

    static bool ShouldUseTemporaryStaticLogo(IHaveIconLogo model)
    {
        // For now, let's always use our static logo for projects which don't otherwise have a logo
        return !model.HasIconLogo() && !model.HasLogo();
    }

    /// <summary>
    /// Copies the stream from its current position to the end into memory and returns the bytes as
    /// a new array. The source stream is left open, and the caller disposes it.
    /// </summary>
    static byte[] AsBytes(Stream source)
    {
        using (var target = new MemoryStream())
        {
            source.CopyTo(target);
            return target.ToArray();
        }
    }
}
