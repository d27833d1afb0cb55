/*
 * Wraps the EnvironmentsSummaryResource that answers a summary request; the public constructor
 * sets it, and the protected one leaves it unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class GetEnvironmentsSummaryResponse
{
    protected GetEnvironmentsSummaryResponse()
    {
    }
    
    public GetEnvironmentsSummaryResponse(EnvironmentsSummaryResource resource)
    {
        Resource = resource;
    }
    
    [Required]
    public EnvironmentsSummaryResource Resource { get; set; }
}
