/*
 * Replaces or clears the logo of a custom action template. RemoveLogo is called on the model
 * first. When the command carries a file, its image type is detected, a new attachment key and an
 * image MIME type are set, and the file is stored; a null File leaves the template without a logo.
 * The document is saved before the previous attachment is deleted.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ActionTemplates;

public class ModifyActionTemplateLogoCommandV2Handler : IHandleCommand<ModifyActionTemplateLogoCommandV2, ModifyActionTemplateLogoResponseV2>
{
    readonly IDocumentStore<ActionTemplate, string> actionTemplateDocumentStore;
    readonly IAttachmentStore attachmentStore;

    public ModifyActionTemplateLogoCommandV2Handler(
        IDocumentStore<ActionTemplate, string> actionTemplateDocumentStore,
        IAttachmentStore attachmentStore)
    {
        this.actionTemplateDocumentStore = actionTemplateDocumentStore;
        this.attachmentStore = attachmentStore;
    }

    public async Task<ModifyActionTemplateLogoResponseV2> Handle(ModifyActionTemplateLogoCommandV2 command, CancellationToken cancellationToken)
    {
        var actionTemplate = await actionTemplateDocumentStore.GetAsync(command.Id.Value, cancellationToken);

        if (actionTemplate.IsBasedOnCommunityTemplate())
            throw new DomainException("You cannot update logo of a template that is linked to a community template.");

        // The key is saved before RemoveLogo runs, so the old attachment can be deleted once
        // Update has succeeded; if anything throws earlier, the old attachment stays in place.
        var previousAttachment = actionTemplate.LogoAttachmentKey;
        actionTemplate.RemoveLogo();

        if (command.File != null)
        {
            var contentType = ImageFormatDetection.GetContentType(command.File.OpenStream());

            if (contentType == null) throw new DomainException("Invalid image provided.");

            actionTemplate.ChangeLogo(new LogoAttachmentKey(AttachmentKeyGenerator.For(actionTemplate, true)),
                new LogoAttachmentMimeType("image/" + contentType.ToLowerInvariant()));

            // A second OpenStream call supplies the stream stored here, instead of the stream read
            // during detection.
            attachmentStore.Put(actionTemplate.LogoAttachmentKey.Value, command.File.OpenStream());
        }

        await actionTemplateDocumentStore.Update(actionTemplate, cancellationToken);

        if (previousAttachment != null) attachmentStore.Delete(previousAttachment.Value);

        return new ModifyActionTemplateLogoResponseV2();
    }
}
