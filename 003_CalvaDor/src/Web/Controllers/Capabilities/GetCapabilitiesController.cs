/*
 * Reports the server's capabilities to any caller, returning the mediator's reply to the bound
 * request as is.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Capabilities.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Capabilities
{
    [ApiController]
    public class GetCapabilitiesController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetCapabilitiesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The leading slash makes the route absolute, so it ignores any route prefix from the base
        /// class. AllowAnonymous lets callers without credentials reach it.
        /// </summary>
        [HttpGet("/api/capabilities")]
        [AllowAnonymous]
        public async Task<GetCapabilitiesResponseV1> GetCapabilities(GetCapabilitiesRequestV1 request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
