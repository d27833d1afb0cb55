/*
 * Carries the server status resource sent in reply to a server status request; the ServerStatus
 * property is marked required.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract]
public class GetServerStatusResponse
{
    protected GetServerStatusResponse()
    {
    }

    public GetServerStatusResponse(ServerStatusResource serverStatus)
    {
        ServerStatus = serverStatus;
    }

    [Required]
    public ServerStatusResource ServerStatus { get; set; }
}
