/*
 * Declares mapping a tenant model onto its tenant resource contract.
 */
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.Mapping
{
    public interface ICreateTenantResourceFromTenant
    {
        TenantResource Create(Tenant source);
    }
}
