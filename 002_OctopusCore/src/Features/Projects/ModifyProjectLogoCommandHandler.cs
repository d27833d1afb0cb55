/*
 * Handles a command that sets or clears a project's logo. It loads the project by id, checks that
 * any uploaded file is a recognised image, records a new attachment key and MIME type on the
 * project, and writes the file to the attachment store under that key. The project is saved before
 * the earlier logo attachment is deleted, so if the update throws, the old file is never removed.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects;

public class ModifyProjectLogoCommandHandler : IHandleCommand<ModifyProjectLogoCommand, ModifyProjectLogoResponse>
{
    readonly IAttachmentStore attachmentStore;
    readonly IDocumentStore<Project, string> projectStore;

    public ModifyProjectLogoCommandHandler(IAttachmentStore attachmentStore, IDocumentStore<Project, string> projectStore)
    {
        this.attachmentStore = attachmentStore;
        this.projectStore = projectStore;
    }

    public async Task<ModifyProjectLogoResponse> Handle(ModifyProjectLogoCommand command, CancellationToken cancellationToken)
    {
        var project = await projectStore.GetAsync(command.ProjectId.Value, cancellationToken);
        // Read before the project is changed, so the key deleted at the end is the one stored
        // before this command ran.
        var previousAttachment = project.LogoAttachmentKey;

        // A null file clears the logo instead of replacing it, but the previous attachment is
        // still deleted below.
        if (command.File == null)
        {
            project.RemoveLogo();
        }
        else
        {
            // A null result means the format was not recognised, and the command fails with a
            // DomainException before anything is stored or saved.
            var imageFormat = ImageFormatDetection.GetContentType(command.File.OpenStream());

            if (imageFormat == null)
            {
                throw new DomainException("Invalid image provided.");
            }

            var logoAttachmentKey = new LogoAttachmentKey(AttachmentKeyGenerator.For(project, true));

            // The MIME type is built from the detected format; for example, a format of "PNG"
            // becomes "image/png".
            project.ChangeLogo(logoAttachmentKey, new LogoAttachmentMimeType($"image/{imageFormat.ToLowerInvariant()}"));
            // The file is stored under the same key value that was just recorded on the project.
            attachmentStore.Put(logoAttachmentKey.Value, command.File.OpenStream());
        }

        // The attachment has already been put by this point, so the saved key refers to content
        // that is already in the store.
        await projectStore.Update(project, cancellationToken);

        // This runs for both removal and replacement whenever the project had a logo; a project
        // with no earlier logo skips deletion.
        if (previousAttachment != null)
        {
            attachmentStore.Delete(previousAttachment.Value);
        }

        return new ModifyProjectLogoResponse();
    }
}
