/*
 * Empty response to the modify command; it carries no properties.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts
{
    [MessageContract]
    public class ModifyServiceAccountOidcIdentityResponseV1
    {
        public ModifyServiceAccountOidcIdentityResponseV1()
        {
        }
    }
}
