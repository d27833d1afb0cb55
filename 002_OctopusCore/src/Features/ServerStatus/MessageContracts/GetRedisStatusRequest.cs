/*
 * Empty, experimental, system-scoped request contract whose only content is its pairing with
 * GetRedisStatusResponse through the IRequest type arguments.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract(Description = "Get the status of the Redis connection.")]
[Experimental]
public class GetRedisStatusRequest : IRequest<GetRedisStatusRequest, GetRedisStatusResponse>, ISystemScoped
{
}
