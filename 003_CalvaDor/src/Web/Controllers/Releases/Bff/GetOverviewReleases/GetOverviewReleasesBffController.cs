/*
 * Supplies release rows for a project's overview dashboard on the BFF surface and returns the
 * mediator's Releases array as the body.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Releases.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Releases.Bff.GetOverviewReleases
{
    public class GetOverviewReleasesBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetOverviewReleasesBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        [HttpGet("projects/{projectId}/overview-dashboard-releases")]
        public async Task<OverviewReleaseBff[]> GetOverviewReleasesBff(GetOverviewReleasesBffRequest request, CancellationToken cancellationToken)
        {
            // The projectId route value reaches the handler inside the bound request, and only the
            // OverviewReleaseBff array from the response is sent back.
            var result = await mediator.Request(request, cancellationToken);
            return result.Releases;
        }
    }
}
