/*
 * Experimental response contract carrying one HostedServerStatusExternalHealthResource, marked
 * Required. The public constructor sets it, while the protected parameterless one leaves it null
 * until assigned, since null! only suppresses the nullable warning.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract(Description = "Contains information about maintenance and health of this Server/Cluster.")]
[Experimental]
public class GetServerStatusHostedExternalResponse
{
    protected GetServerStatusHostedExternalResponse() 
    {}

    public GetServerStatusHostedExternalResponse(HostedServerStatusExternalHealthResource resource)
    {
        Resource = resource;
    }

    [Required]
    public HostedServerStatusExternalHealthResource Resource { get; set; } = null!;
}
