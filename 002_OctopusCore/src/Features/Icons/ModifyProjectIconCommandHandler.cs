/*
 * Replaces a project's uploaded logo with a catalog icon. It loads the project by id, deletes any
 * logo attachment the project points to, records the icon id and color on the project, and saves
 * it. The command's attributes have already checked the id and color format before this runs.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Icons.MessageContracts;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Icons
{
    public class ModifyProjectIconCommandHandler : IHandleCommand<ModifyProjectIconCommand, ModifyProjectIconResponse>
    {
        private readonly IDocumentStore<Project, string> projectDocumentStore;
        private readonly IAttachmentStore attachmentStore;

        public ModifyProjectIconCommandHandler(IDocumentStore<Project, string> projectDocumentStore, IAttachmentStore attachmentStore)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.attachmentStore = attachmentStore;
        }
        
        public async Task<ModifyProjectIconResponse> Handle(ModifyProjectIconCommand command, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
            // The key is read before ChangeIconLogo runs, so the attachment that is deleted is the
            // one the project had on arrival.
            var attachmentKey = project.LogoAttachmentKey;

            // A project with no logo attachment skips the delete and goes straight to setting the
            // icon.
            if (attachmentKey != null)
            {
                attachmentStore.Delete(attachmentKey.Value);
            }

            // Unlike the space handler, no separate RemoveLogo call comes first; ChangeIconLogo
            // alone updates the project before it is saved.
            project.ChangeIconLogo(command.IconId, command.IconColor);
            await projectDocumentStore.Update(project, cancellationToken);
            return new ModifyProjectIconResponse();
        }
    }
}
