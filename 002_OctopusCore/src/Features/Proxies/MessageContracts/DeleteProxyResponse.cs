/*
 * Empty response returned once a proxy delete completes; it carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Proxies.MessageContracts;

[MessageContract]
public class DeleteProxyResponse
{
    public DeleteProxyResponse() {}
}
