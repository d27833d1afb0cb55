/*
 * Response holding one page of proxy resources as a resource collection, as built by
 * GetProxiesRequestHandler.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Proxies.MessageContracts;

[MessageContract]
public class GetProxiesResponse
{
    protected GetProxiesResponse(){}

    public GetProxiesResponse(ResourceCollection<ProxyResource> proxies)
    {
        this.Proxies = proxies;
    }

    [Required]
    public ResourceCollection<ProxyResource> Proxies { get; set; }
}
