/*
 * Carries the server's list of time zone resources in reply to the time zones request; the list is
 * required.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract]
public class GetServerStatusTimeZonesResponse
{
    protected GetServerStatusTimeZonesResponse()
    {
    }

    public GetServerStatusTimeZonesResponse(List<ServerTimezoneResource> resources)
    {
        // Stores the caller's list reference as is, so later changes to that list show through
        // Resources.
        Resources = resources;
    }

    [Required]
    public List<ServerTimezoneResource> Resources { get; set; }
}
