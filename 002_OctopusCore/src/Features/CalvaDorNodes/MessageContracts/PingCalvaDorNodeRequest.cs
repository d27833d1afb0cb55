/*
 * Request message with no data, answered by PingCalvaDorNodeResponse. Its type alone identifies
 * the request.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CalvaDorNodes.MessageContracts;

[MessageContract]
public class PingCalvaDorNodeRequest
    : IRequest<PingCalvaDorNodeRequest, PingCalvaDorNodeResponse>, ISystemScoped
{
    public PingCalvaDorNodeRequest()
    {
    }
}
