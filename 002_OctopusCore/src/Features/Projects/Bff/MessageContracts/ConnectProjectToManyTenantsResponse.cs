/*
 * Reply to ConnectProjectToManyTenantsCommand that splits the tenants into two lists, those
 * connected and those that failed, so one reply can report partial success.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class ConnectProjectToManyTenantsResponse
{
    protected ConnectProjectToManyTenantsResponse()
    {
    }

    /// <summary>
    /// The lists are assigned by reference, so later changes the caller makes to them show through
    /// this response.
    /// </summary>
    public ConnectProjectToManyTenantsResponse(List<TenantId> successfulConnections, List<TenantId> failedConnections)
    {
        SuccessfulConnections = successfulConnections;
        FailedConnections = failedConnections;
    }

    [Required]
    public List<TenantId> SuccessfulConnections { get; set; }

    [Required]
    public List<TenantId> FailedConnections { get; set; }
}
