/*
 * Returns the proxies from the mediator's response as a plain array rather than a
 * ResourceCollection.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Proxies.MessageContracts;
using Octopus.Core.Model.Machines;
using Octopus.Core.Resources;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Proxies
{
    public class GetAllProxiesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllProxiesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("proxies/all")]
        [DataVersionCacheEnabled(typeof(Proxy))]
        public async Task<ProxyResource[]> GetAllProxies(GetAllProxiesRequest request, CancellationToken cancellationToken)
        {
            var result = await mediator.Request(request, cancellationToken);
            return result.Proxies;
        }
    }
}
