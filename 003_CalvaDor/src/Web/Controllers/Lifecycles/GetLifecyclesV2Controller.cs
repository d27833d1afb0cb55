/*
 * Exposes a GET endpoint for lifecycles that passes the bound request to the mediator and returns
 * its response object whole.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Lifecycles.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Lifecycles
{
    /// <summary>
    /// Marked with the ExperimentalApi attribute, which it alone carries among these controllers.
    /// </summary>
    [ExperimentalApi]
    public class GetLifecyclesV2Controller : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public GetLifecyclesV2Controller(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The full response is returned here, unlike the custom field controllers, which return
        /// only a Resource or Resources from it.
        /// </summary>
        [HttpGet("lifecycles/v2")]
        public async Task<GetLifecyclesResponseV2> GetLifecycles(GetLifecyclesRequestV2 request,
            CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
