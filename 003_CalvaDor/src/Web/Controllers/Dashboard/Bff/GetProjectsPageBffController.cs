/*
 * Serves GET projects by binding query values into a GetProjectsPageBffRequest and returning the
 * mediator's response without change.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Dashboard.Bff.MessageContracts;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Dashboard.Bff
{
    [ApiController]
    public class GetProjectsPageBffController(IMediator mediator) : SpaceScopedBffController
    {
        /// <summary>
        /// The route is the bare projects segment. The dashboard controllers beside this one extend
        /// it with further segments such as dashboard/initial and dashboard/detailed.
        /// </summary>
        [HttpGet("projects")]
        [DataVersionCacheEnabled]
        public async Task<GetProjectsPageBffResponse> GetProjectsPageBff([FromQuery] GetProjectsPageBffRequest request,
                                                                         CancellationToken cancellationToken)
            => await mediator.Request(request, cancellationToken);
    }
}
