/*
 * Carries the system information resource sent in reply to a system info request; the
 * SystemInfoResource property is marked required.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract]
public class GetServerSystemInfoResponse
{
    protected GetServerSystemInfoResponse()
    {
    }

    public GetServerSystemInfoResponse(SystemInfoResource systemInfoResource)
    {
        SystemInfoResource = systemInfoResource;
    }

    [Required]
    public SystemInfoResource SystemInfoResource { get; set; }
}
