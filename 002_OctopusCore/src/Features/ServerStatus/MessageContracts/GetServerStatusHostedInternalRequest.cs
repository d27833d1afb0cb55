/*
 * Empty experimental, system-scoped request contract; the IRequest type arguments pair it with
 * GetServerStatusHostedInternalResponse, whose handler fills in only the server version.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract(Description = "Observe the internal status of the cluster. This message will return additional status information about the server and its underlying components.")]
[Experimental]
public class GetServerStatusHostedInternalRequest : IRequest<GetServerStatusHostedInternalRequest, GetServerStatusHostedInternalResponse>, ISystemScoped
{
}
