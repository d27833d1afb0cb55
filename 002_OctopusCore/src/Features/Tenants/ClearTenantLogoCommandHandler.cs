/*
 * Handles a clear-logo command by loading the tenant by id, deleting its stored logo attachment if
 * one is set, clearing the logo on the tenant and saving the tenant. The attachment delete happens
 * before the tenant update.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants
{
    internal class ClearTenantLogoCommandHandler : IHandleCommand<ClearTenantLogoCommand, ClearTenantLogoResponse>
    {
        private readonly IDocumentStore<Tenant, string> tenantDocumentStore;
        private readonly IAttachmentStore attachmentStore;

        public ClearTenantLogoCommandHandler(IDocumentStore<Tenant, string> tenantDocumentStore, IAttachmentStore attachmentStore)
        {
            this.tenantDocumentStore = tenantDocumentStore;
            this.attachmentStore = attachmentStore;
        }

        public async Task<ClearTenantLogoResponse> Handle(ClearTenantLogoCommand command, CancellationToken cancellationToken)
        {
            var tenant = await tenantDocumentStore.GetAsync(command.TenantId.Value, cancellationToken);

            // A tenant without a logo skips the attachment delete but still goes through
            // RemoveLogo and Update, so the command completes either way.
            if (tenant.LogoAttachmentKey != null)
            {
                attachmentStore.Delete(tenant.LogoAttachmentKey.Value);
            }

            tenant.RemoveLogo();
            await tenantDocumentStore.Update(tenant, cancellationToken);
            return new ClearTenantLogoResponse();
        }
    }
}
