/*
 * Implemented by types tied to tenants through ids and tags, with a settable mode for tenanted
 * deployment participation.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Tenants
{
    public interface IParticipateInTenantedDeployments
    {
        ReferenceCollection TenantIds { get; }
        ReferenceCollection TenantTags { get; }
        TenantedDeploymentMode TenantedDeploymentParticipation { get; set; }
    }
}
