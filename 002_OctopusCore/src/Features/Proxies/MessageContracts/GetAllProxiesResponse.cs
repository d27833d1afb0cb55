/*
 * Response listing proxies as a plain array of resources, with no paging information or total
 * count.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Proxies.MessageContracts;

[MessageContract]
public class GetAllProxiesResponse
{
    protected GetAllProxiesResponse() {}

    public GetAllProxiesResponse(ProxyResource[] proxies)
    {
        this.Proxies = proxies;
    }

    [Required]
    public ProxyResource[] Proxies { get; set; }
}
