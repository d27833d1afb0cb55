/*
 * Handles a delete command by loading the custom field with the command's Id, passing that loaded
 * document to the store's Remove, and returning an empty response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.CustomFields.MessageContracts;
using Octopus.Core.Model.CustomFields;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Features.CustomFields
{
    public class DeleteCustomFieldCommandHandler : IHandleCommand<DeleteCustomFieldCommand, DeleteCustomFieldResponse>
    {
        private readonly IDocumentStore<CustomField, CustomFieldId> customFieldStore;

        public DeleteCustomFieldCommandHandler(IDocumentStore<CustomField, CustomFieldId> customFieldStore)
        {
            this.customFieldStore = customFieldStore;
        }

        public async Task<DeleteCustomFieldResponse> Handle(DeleteCustomFieldCommand command, CancellationToken cancellationToken)
        {
            var customField = await customFieldStore.GetAsync(command.Id, cancellationToken);

            // Remove takes the loaded document rather than just its Id, so the GetAsync call above
            // must come first.
            await customFieldStore.Remove(customField, cancellationToken, true);
            return new DeleteCustomFieldResponse();
        }
    }
}
