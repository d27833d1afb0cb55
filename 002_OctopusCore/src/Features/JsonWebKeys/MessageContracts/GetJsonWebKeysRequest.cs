/*
 * Parameterless, system-scoped request for the server's JSON Web Key set.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.JsonWebKeys.MessageContracts;

[MessageContract]
public class GetJsonWebKeysRequest : IRequest<GetJsonWebKeysRequest, GetJsonWebKeysResponse>, ISystemScoped
{
}
