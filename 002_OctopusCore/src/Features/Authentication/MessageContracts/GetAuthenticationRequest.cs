/*
 * System-scoped request with no parameters, answered with the authentication settings resource.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Authentication.MessageContracts
{
    [MessageContract]
    public class GetAuthenticationRequest : IRequest<GetAuthenticationRequest, GetAuthenticationResponse>, ISystemScoped
    {
    }
}
