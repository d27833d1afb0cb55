/*
 * Response holding the single proxy resource found for a get-by-id request.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Proxies.MessageContracts;

[MessageContract]
public class GetProxyByIdResponse
{
    protected GetProxyByIdResponse(){}
    public GetProxyByIdResponse(ProxyResource proxy)
    {
        Proxy = proxy;
    }

    [Required]
    public ProxyResource Proxy { get; set; }
}
