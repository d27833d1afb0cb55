/*
 * Looks up available environments for several projects at once, with system scope rather than a
 * single space. The controller derives from SystemScopedBffController, and the request reaches the
 * mediator unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Projects.Bff
{
    public class GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffController : SystemScopedBffController
    {
        readonly IMediator mediator;

        public GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The route is the same as in GetAvailableEnvironmentsForProjectsBffController, and only
        /// the base class separates the two. The attribute names ProjectIds as the one property
        /// here with comma-delimited string support, and no other request member is listed.
        /// </summary>
        [HttpPost("projects/environments")]
        public async Task<GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffResponse> GetAvailableEnvironmentsForProjectsAcrossAllSpacesBff(
            [StringDelimitedByCommaSupportEnabled(nameof(GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffRequest.ProjectIds))]
            GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffRequest request,
            CancellationToken cancellationToken) => await mediator.Request<GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffRequest, GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffResponse>(request, cancellationToken);
    }
}
