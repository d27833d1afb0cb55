/*
 * Deletes a step template by id. It also deletes each ActionTemplateVersion row whose
 * LatestActionTemplateId is that template, together with any logo attachment the row references.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ActionTemplates
{
    public class DeleteActionTemplateByIdCommandHandler : IHandleCommand<DeleteActionTemplateByIdCommand, DeleteActionTemplateByIdResponse>
    {
        readonly IDocumentStore<ActionTemplate, string> actionTemplateStore;
        readonly IAttachmentStore attachmentStore;

        public DeleteActionTemplateByIdCommandHandler(
            IDocumentStore<ActionTemplate, string> actionTemplateStore,
            IAttachmentStore attachmentStore)
        {
            this.actionTemplateStore = actionTemplateStore;
            this.attachmentStore = attachmentStore;
        }

        public async Task<DeleteActionTemplateByIdResponse> Handle(DeleteActionTemplateByIdCommand command, CancellationToken cancellationToken)
        {
            var model = await actionTemplateStore.GetAsync(command.Id.Value, cancellationToken);
            await actionTemplateStore.Remove(model, cancellationToken, true);
            var queryExecutor = await actionTemplateStore.GetQueryExecutorAsync(cancellationToken);
            // The query uses model.Id from the loaded document, so it still works after the
            // template is removed.
            var versions = await queryExecutor.Query<ActionTemplateVersion>()
                .Where(x => x.LatestActionTemplateId == model.Id)
                .ToListAsync(cancellationToken);
            foreach (var version in versions)
            {
                // The attachment is deleted before its version row, and versions without a logo
                // skip the attachment store.
                if (version.LogoAttachmentKey != null)
                {
                    attachmentStore.Delete(version.LogoAttachmentKey.Value);
                }

                // Deletion goes through the same query executor that found the rows, once for each
                // matching version; an empty list deletes nothing.
                queryExecutor.Delete(version);
            }

            return new();
        }
    }
}
