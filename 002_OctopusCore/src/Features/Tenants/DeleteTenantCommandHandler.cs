/*
 * Deletes a tenant by loading it from the document store using the command's id, removing it, and
 * returning an empty response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants
{
    public class DeleteTenantCommandHandler : IHandleCommand<DeleteTenantCommand, DeleteTenantResponse>
    {
        readonly IDocumentStore<Model.Tenants.Tenant, string> tenantDocumentStore;

        public DeleteTenantCommandHandler(IDocumentStore<Model.Tenants.Tenant, string> tenantDocumentStore)
        {
            this.tenantDocumentStore = tenantDocumentStore;
        }

        public async Task<DeleteTenantResponse> Handle(DeleteTenantCommand command, CancellationToken cancellationToken)
        {
            // The tenant is loaded first because Remove takes the document itself rather than its
            // id. The third argument passed to Remove is true.
            var tenant = await tenantDocumentStore.GetAsync(command.Id.Value, cancellationToken);
            await tenantDocumentStore.Remove(tenant, cancellationToken, true);
            return new DeleteTenantResponse();
        }
    }
}
