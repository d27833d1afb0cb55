/*
 * Returns a tenant's logo as a stream plus content type. It chooses, in order: a built-in icon,
 * then the default logo resource, then an uploaded attachment.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Icons;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants;

internal class GetTenantLogoRequestHandler : IHandleRequest<GetTenantLogoRequest, GetTenantLogoResponse>
{
    private const string DefaultLogoContentType = "image/svg+xml";
    private readonly IReadOnlyDocumentStore<Tenant, string> tenants;
    private readonly IAttachmentStore attachmentStore;
    private readonly IIconLoader iconLoader;

    public GetTenantLogoRequestHandler(
        IReadOnlyDocumentStore<Tenant, string> tenants,
        IAttachmentStore attachmentStore,
        IIconLoader iconLoader)
    {
        this.tenants = tenants;
        this.attachmentStore = attachmentStore;
        this.iconLoader = iconLoader;
    }

    public async Task<GetTenantLogoResponse> Handle(GetTenantLogoRequest request, CancellationToken cancellationToken)
    {
        var tenant = await tenants.GetAsync(request.Id.Value, cancellationToken);
        return TenantLogoResponse(tenant);
    }

    /// <summary>
    /// The checks run in order: a chosen icon wins over the default, and the attachment store is
    /// only read when neither applies.
    /// </summary>
    GetTenantLogoResponse TenantLogoResponse(IHaveIconLogo tenant)
    {
        if (tenant.HasIconLogo())
        {
            // Icon data is served with the SVG content type.
            return new GetTenantLogoResponse(new MemoryStream(iconLoader.GetIconData(tenant.Icon!)),
                DefaultLogoContentType);
        }

        // The default logo is also returned as SVG.
        if (tenant.ShouldUseDefault())
        {
            return new GetTenantLogoResponse(new MemoryStream(LogoResources.DefaultTenantLogo), DefaultLogoContentType);
        }

        // Reaching this point relies on the logo attachment key and MIME type having values, since
        // both use .Value directly.
        var key = tenant.LogoAttachmentKey.Value;
        var stream = attachmentStore.Get(key);
        if (stream == null)
        {
            // A key that is recorded on the tenant but has no stored attachment is reported as not
            // found rather than falling back to the default logo.
            throw new EntityNotFoundException("No attachment with key " + key + " exists.");
        }

        return new GetTenantLogoResponse(stream, tenant.LogoAttachmentMimeType.Value);
    }
}
