/*
 * Response to the ping request that pairs a LoadBalancerPingResource with an IsAvailable flag.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CalvaDorNodes.MessageContracts;

[MessageContract]
public class PingCalvaDorNodeResponse
{
    protected PingCalvaDorNodeResponse() { }

    public PingCalvaDorNodeResponse(LoadBalancerPingResource resource, bool isAvailable) : this()
    {
        Resource = resource;
        IsAvailable = isAvailable;
    }

    [Required]
    public LoadBalancerPingResource Resource { get; set; } = null!;

    [Required]
    public bool IsAvailable { get; set; }
}
