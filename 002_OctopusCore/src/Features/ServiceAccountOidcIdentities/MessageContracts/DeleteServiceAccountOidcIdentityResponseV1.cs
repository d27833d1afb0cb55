/*
 * Empty response to the delete command; it has no properties to carry.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts
{
    [MessageContract]
    public class DeleteServiceAccountOidcIdentityResponseV1
    {
        public DeleteServiceAccountOidcIdentityResponseV1()
        {
        }
    }
}
