/*
 * Lists proxies as a resource collection by passing the bound request, which carries an Ids
 * property, to the mediator and returning its Proxies.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Proxies.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Proxies
{
    public class GetProxiesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetProxiesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("proxies")]
        public async Task<ResourceCollection<Core.Resources.ProxyResource>> GetProxies([StringDelimitedByCommaSupportEnabled(nameof(GetProxiesRequest.Ids))]GetProxiesRequest request, CancellationToken cancellationToken)
        {
            var result = await mediator.Request(request, cancellationToken);
            return result.Proxies;
        }
    }
}
