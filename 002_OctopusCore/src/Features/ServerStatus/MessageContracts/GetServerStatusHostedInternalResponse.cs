/*
 * Experimental response contract wrapping one HostedServerStatusInternalHealthResource, marked
 * Required. The public constructor sets it; the protected parameterless one leaves it null until
 * the property is set.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract(Description = "Contains the internal status of the cluster.")]
[Experimental]
public class GetServerStatusHostedInternalResponse
{
    protected GetServerStatusHostedInternalResponse() 
    {}

    public GetServerStatusHostedInternalResponse(HostedServerStatusInternalHealthResource resource)
    {
        Resource = resource;
    }

    [Required]
    public HostedServerStatusInternalHealthResource Resource { get; set; } = null!;
}
