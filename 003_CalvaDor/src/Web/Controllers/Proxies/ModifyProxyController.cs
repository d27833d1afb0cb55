/*
 * Updates a proxy through PUT on proxies/{id}, sending the modify command through the mediator and
 * returning the resulting proxy resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Proxies.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Proxies
{
    public class ModifyProxyController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyProxyController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("proxies/{id}")]
        public async Task<Core.Resources.ProxyResource> ModifyProxy(ModifyProxyCommand command, CancellationToken cancellationToken)
        {
            // The route id arrives in the one bound command, and the response is unwrapped to its
            // Proxy rather than returned whole.
            var result = await mediator.Do(command, cancellationToken);
            return result.Proxy;
        }
    }
}
