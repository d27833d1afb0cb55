/*
 * Response to a create-proxy command, holding the created proxy as a required resource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Proxies.MessageContracts;

[MessageContract]
public class CreateProxyResponse
{
    protected CreateProxyResponse() {}
    public CreateProxyResponse(ProxyResource proxy)
    {
        Proxy = proxy;
    }

    [Required] public ProxyResource Proxy { get; set; }
}
