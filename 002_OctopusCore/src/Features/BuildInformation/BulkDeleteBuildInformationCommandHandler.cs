using Octopus.Core.Features.BuildInformation.MessageContracts;
using Octopus.Core.Model.Packages;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.BuildInformation
{
    public class BulkDeleteBuildInformationCommandHandler : IHandleCommand<BulkDeleteBuildInformationCommand, BulkDeleteBuildInformationResponse>
    {
        private readonly IDocumentStore<BuildInformationPersistenceModel, string> store;

        public BulkDeleteBuildInformationCommandHandler(IDocumentStore<BuildInformationPersistenceModel, string> store)
        {
            this.store = store;
        }

        /// <summary>
        /// Ids that match no record in the command's space are skipped, because TryGetManyAsync
        /// returns only the records it finds and those of other spaces are filtered out; an empty
        /// id list deletes nothing and still succeeds.
        /// </summary>
        public async Task<BulkDeleteBuildInformationResponse> Handle(BulkDeleteBuildInformationCommand command, CancellationToken cancellationToken)
        {
            string[] idStrings = command.Ids.Select(id => id.Value).ToArray();

            var buildInformationToDelete = (await store.TryGetManyAsync(idStrings, cancellationToken)).Where(b => b.SpaceId == command.SpaceId);
            // Records are removed one at a time, so a failure partway leaves the earlier removals
            // in place.
            foreach (var persistenceModel in buildInformationToDelete)
            {
                // Named local so the meaning of the boolean argument to Remove is visible at the
                // call.
                var bypassValidationIfNotRequired = true;
                await store.Remove(persistenceModel, cancellationToken, bypassValidationIfNotRequired);
            }

            return new BulkDeleteBuildInformationResponse();
        }
    }
}
