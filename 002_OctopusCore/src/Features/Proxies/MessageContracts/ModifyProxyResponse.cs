/*
 * Response to a modify-proxy command, holding the updated proxy mapped to a resource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Proxies.MessageContracts;

[MessageContract]
public class ModifyProxyResponse
{
    protected ModifyProxyResponse(){}
    public ModifyProxyResponse(ProxyResource proxy)
    {
        Proxy = proxy;
    }

    [Required]
    public ProxyResource Proxy { get; set; }
}
