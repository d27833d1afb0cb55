/*
 * Creates a proxy through the mediator and answers with a created result located at the new
 * proxy's Self link.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Proxies.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Proxies
{
    public class CreateProxyController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public CreateProxyController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("proxies")]
        public async Task<CreatedResult<Core.Resources.ProxyResource>> CreateProxy(CreateProxyCommand command, CancellationToken cancellationToken)
        {
            var result = await mediator.Do(command, cancellationToken);
            // Unlike the project trigger create action, the Self link is passed as the location
            // without Url.Content, so its text is used exactly as the resource provides it.
            return this.Created<Core.Resources.ProxyResource>(result.Proxy.Links["Self"].ToString(), result.Proxy);
        }
    }
}
