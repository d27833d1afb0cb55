/*
 * Deletes a tag set by id. It loads the set, lets the model refuse through
 * EnsureDeletionIsAllowed, and only then removes it. Because the check comes before Remove, a
 * refused deletion leaves the store untouched.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.TagSets.MessageContracts;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.TagSets
{
    public class DeleteTagSetCommandHandler : IHandleCommand<DeleteTagSetCommand, DeleteTagSetResponse>
    {
        private readonly IDocumentStore<TagSet, string> tagSetStore;

        public DeleteTagSetCommandHandler(IDocumentStore<TagSet, string> tagSetStore)
        {
            this.tagSetStore = tagSetStore;
        }

        public async Task<DeleteTagSetResponse> Handle(DeleteTagSetCommand command,
            CancellationToken cancellationToken)
        {
            // Value unwraps the typed id into the string key the store is keyed on.
            var tagSet = await tagSetStore.GetAsync(command.Id.Value, cancellationToken);
            tagSet.EnsureDeletionIsAllowed();
            await tagSetStore.Remove(tagSet, cancellationToken, true);
            return new DeleteTagSetResponse();
        }
    }
}
