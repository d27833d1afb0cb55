/*
 * Empty response to SetTenantLogoCommand; it carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    [MessageContract]
    public class SetTenantLogoResponse
    {
        public SetTenantLogoResponse()
        {
        }
    }
}
