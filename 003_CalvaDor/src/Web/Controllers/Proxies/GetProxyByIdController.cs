/*
 * Fetches one proxy by its id route value through the mediator and returns the Proxy from the
 * response.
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
    public class GetProxyByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetProxyByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("proxies/{id}")]
        public async Task<Core.Resources.ProxyResource> GetProxyById(GetProxyByIdRequest request, CancellationToken cancellationToken)
        {
            // The whole bound request object is sent, so any other values bound onto
            // GetProxyByIdRequest reach the handler without changes to this action.
            var result = await mediator.Request(request, cancellationToken);
            return result.Proxy;
        }
    }
}
