/*
 * Replaces a tenant's uploaded logo with a catalog icon. It loads the tenant by id, deletes any
 * logo attachment it points to, records the icon id and color on the tenant, and saves it. The
 * command's attributes have already checked the icon id and color format.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Icons.MessageContracts;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Icons
{
    public class ModifyTenantIconCommandHandler : IHandleCommand<ModifyTenantIconCommand, ModifyTenantIconResponse>
    {
        private readonly IDocumentStore<Tenant, string> tenantDocumentStore;
        private readonly IAttachmentStore attachmentStore;

        public ModifyTenantIconCommandHandler(IDocumentStore<Tenant, string> tenantDocumentStore, IAttachmentStore attachmentStore)
        {
            this.tenantDocumentStore = tenantDocumentStore;
            this.attachmentStore = attachmentStore;
        }
        
        public async Task<ModifyTenantIconResponse> Handle(ModifyTenantIconCommand command, CancellationToken cancellationToken)
        {
            // The tenant is looked up by TenantId alone; the command's SpaceId is not read here.
            var tenant = await tenantDocumentStore.GetAsync(command.TenantId.Value, cancellationToken);
            var attachmentKey = tenant.LogoAttachmentKey;

            // A tenant with no logo attachment skips the delete and goes straight to setting the
            // icon.
            if (attachmentKey != null)
            {
                attachmentStore.Delete(attachmentKey.Value);
            }

            // As in the project handler, there is no RemoveLogo call here; ChangeIconLogo alone
            // updates the tenant before it is saved.
            tenant.ChangeIconLogo(command.IconId, command.IconColor);
            await tenantDocumentStore.Update(tenant, cancellationToken);
            return new ModifyTenantIconResponse();
        }
    }
}
