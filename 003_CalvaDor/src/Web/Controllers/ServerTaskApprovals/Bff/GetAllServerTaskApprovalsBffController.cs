/*
 * Backs the approvals list view on GET servertaskapprovals under the BFF base controller. It sends
 * the bound request through the mediator and returns its response object unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Approvals;
using Octopus.Core.Features.Approvals.Bff.MessageContracts;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.ServerTaskApprovals.Bff
{
    [FeatureToggle(typeof(OctopusApprovalsFeatureToggle))]
    public class GetAllServerTaskApprovalsBffController : SpaceScopedBffController
    {
        private readonly IMediator mediator;

        public GetAllServerTaskApprovalsBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("servertaskapprovals")]
        public async Task<GetAllServerTaskApprovalsBffResponse> GetAllServerTaskApprovalsBff(GetAllServerTaskApprovalsBffRequest request, CancellationToken cancellationToken)
        {
            // This uses the same route text as GetAllServerTaskApprovalsController but a different
            // base controller and response type, so the two are not interchangeable.
            return await mediator.Request<GetAllServerTaskApprovalsBffRequest, GetAllServerTaskApprovalsBffResponse>(request, cancellationToken);
        }
    }
}
