/*
 * Serves GET deprecations/schedules by sending the bound GetDeprecationSchedulesRequest through
 * the mediator's Request path and returning its GetDeprecationSchedulesResponse unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Deprecations.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Configuration.Deprecations
{
    /// <summary>
    /// Set on the class, so every action in this controller is left out of ASP.NET Core's API
    /// explorer descriptions, not just one method.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GetDeprecationSchedulesController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetDeprecationSchedulesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Request, rather than Do, is the mediator path used here because this action only reads.
        /// </summary>
        [HttpGet("deprecations/schedules")]
        public async Task<GetDeprecationSchedulesResponse> GetDeprecationSchedules(GetDeprecationSchedulesRequest request, CancellationToken cancellationToken)
            => await mediator.Request<GetDeprecationSchedulesRequest, GetDeprecationSchedulesResponse>(request, cancellationToken);
    }
}
