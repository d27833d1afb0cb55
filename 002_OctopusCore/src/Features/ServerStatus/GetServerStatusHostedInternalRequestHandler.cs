/*
 * Answers the internal hosted status request with only the running server's version string; it
 * needs no injected services and does no I/O. The awaited completed task just gives the async
 * method an await, so the result is produced synchronously inside a completed Task.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using Octopus.Core.Properties;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ServerStatus;

[Experimental]
public class GetServerStatusHostedInternalRequestHandler : IHandleRequest<GetServerStatusHostedInternalRequest, GetServerStatusHostedInternalResponse>
{

    public async Task<GetServerStatusHostedInternalResponse> Handle(GetServerStatusHostedInternalRequest request, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        var serverStatusMessage = new HostedServerStatusInternalHealthResource
        {
            ServerVersion = OctopusApplication.VersionString,
        };

        return new GetServerStatusHostedInternalResponse(serverStatusMessage);
    }
}
