/*
 * Lists server task approvals a page at a time on GET servertaskapprovals by passing the bound
 * request to the mediator.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Approvals;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Approvals;

namespace CalvaDor.Web.Controllers.ServerTaskApprovals
{
    /// <summary>
    /// Gated by the same approvals feature toggle attribute as the BFF approvals controllers.
    /// </summary>
    [FeatureToggle(typeof(OctopusApprovalsFeatureToggle))]
    public class GetAllServerTaskApprovalsController : SpaceScopedApiController
    {
        private readonly IMediator mediator;

        public GetAllServerTaskApprovalsController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        [HttpGet("servertaskapprovals")]
        public async Task<PaginatedCollection<ServerTaskApprovalResource>> GetAllServerTaskApprovals(GetAllServerTaskApprovalsRequest request, CancellationToken cancellationToken)
        {
            // Here the mediator's response type is the PaginatedCollection itself, so nothing
            // needs unwrapping. The page is returned directly, along with whatever paging data it
            // carries.
            return await mediator.Request<GetAllServerTaskApprovalsRequest, PaginatedCollection<ServerTaskApprovalResource>>(request, cancellationToken);
        }
    }
}
