/*
 * Stores an uploaded image as a tenant's logo. The content type is detected from the file, a fresh
 * attachment key is generated for the tenant, the bytes are written under that key, and the tenant
 * is updated to point at the new key and MIME type. The previous logo attachment is deleted only
 * after the tenant update succeeds.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Tenants
{
    internal class SetTenantLogoCommandHandler : IHandleCommand<SetTenantLogoCommand, SetTenantLogoResponse>
    {
        private readonly IDocumentStore<Model.Tenants.Tenant, string> tenantDocumentStore;
        private readonly IAttachmentStore attachmentStore;

        public SetTenantLogoCommandHandler(IDocumentStore<Model.Tenants.Tenant, string> tenantDocumentStore, IAttachmentStore attachmentStore)
        {
            this.tenantDocumentStore = tenantDocumentStore;
            this.attachmentStore = attachmentStore;
        }

        public async Task<SetTenantLogoResponse> Handle(SetTenantLogoCommand command, CancellationToken cancellationToken)
        {
            var logo = command.Logo;
            // The logo stream is opened once here for detection and again below for storage; an
            // unrecognised format is rejected before the tenant is even loaded.
            var imageFormat = ImageFormatDetection.GetContentType(logo.OpenStream());

            if (imageFormat == null) throw new DomainException("Invalid or unsupported image provided.");

            var tenant = await tenantDocumentStore.GetAsync(command.Id.Value, cancellationToken);
            var newLogo = new LogoAttachmentKey(AttachmentKeyGenerator.For(tenant, true));
            // Lowercases the detected format into a MIME type, so a detected "PNG" would become
            // "image/png".
            var mimeType = new LogoAttachmentMimeType($"image/{imageFormat.ToLowerInvariant()}");
            var previousLogo = tenant.LogoAttachmentKey;

            attachmentStore.Put(newLogo.Value, logo.OpenStream());
            tenant.ChangeLogo(newLogo, mimeType);

            await tenantDocumentStore.Update(tenant, cancellationToken);

            // A tenant that had no earlier logo has nothing to delete.
            if (previousLogo != null) attachmentStore.Delete(previousLogo.Value);

            return new SetTenantLogoResponse();
        }
    }
}
