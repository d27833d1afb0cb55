/*
 * Empty request contract marked experimental and system-scoped; its only content is the IRequest
 * pairing with GetServerStatusHostedExternalResponse, whose handler computes the health flags.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract(Description = "Observe the external status of this server. This message will return high level maintenance and health information about the server/cluster.")]
[Experimental]
public class GetServerStatusHostedExternalRequest : IRequest<GetServerStatusHostedExternalRequest, GetServerStatusHostedExternalResponse>, ISystemScoped
{
}
