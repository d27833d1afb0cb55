/*
 * Serves tenant logos through the generic logo getter, handing the base the stores,
 * LogoResources.DefaultTenantLogo and a true flag.
 */
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Tenants;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.Actions
{
    public class TenantLogoGetResponder : BaseLogoGetResponder<Tenant, TenantLogoGetResponder>
    {
        public TenantLogoGetResponder(IOctopusRelationalStore store, IAttachmentStore attachmentStore)
            : base(store, attachmentStore, LogoResources.DefaultTenantLogo, true) { }
    }
}
