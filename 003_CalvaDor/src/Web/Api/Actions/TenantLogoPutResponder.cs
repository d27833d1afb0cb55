/*
 * Accepts tenant logo uploads through the generic logo setter for Tenant, which receives the
 * relational and attachment stores unchanged.
 */
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Tenants;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Web.Api.Actions
{
    public class TenantLogoPutResponder : BaseLogoPutResponder<Tenant, TenantLogoPutResponder>
    {
        public TenantLogoPutResponder(IOctopusRelationalStore store, IAttachmentStore attachmentStore)
            : base(store, attachmentStore) { }
    }
}
