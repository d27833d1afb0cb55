/*
 * Serves GET configuration/expired-feature-toggles and returns the mediator's whole
 * GetExpiredFeatureTogglesResponse, instead of unwrapping a Resource property as the configuration
 * section controllers do.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Infrastructure.FeatureToggles.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Configuration
{
    /// <summary>
    /// IgnoreApi keeps this controller's action out of ApiExplorer. Generated API descriptions,
    /// such as a Swagger document, omit it, while the route still answers requests.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GetExpiredFeatureTogglesController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetExpiredFeatureTogglesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("configuration/expired-feature-toggles")]
        public async Task<GetExpiredFeatureTogglesResponse> GetExpiredFeatureToggles(GetExpiredFeatureTogglesRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
