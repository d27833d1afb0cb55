/*
 * Backs the approval counts view on GET servertaskapprovals/counts. It passes the bound request to
 * the mediator and returns the whole response object rather than an inner resource.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Approvals;
using Octopus.Core.Features.Approvals.Bff.MessageContracts;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.ServerTaskApprovals.Bff
{
    /// <summary>
    /// Marked with the approvals feature toggle attribute, like every approvals controller shown
    /// here, so one switch governs all of them.
    /// </summary>
    [FeatureToggle(typeof(OctopusApprovalsFeatureToggle))]
    public class GetAllServerTaskApprovalCountsBffController : SpaceScopedBffController
    {
        private readonly IMediator mediator;

        public GetAllServerTaskApprovalCountsBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("servertaskapprovals/counts")]
        public async Task<GetAllServerTaskApprovalCountsBffResponse> GetAllServerTaskApprovalCountsBff(GetAllServerTaskApprovalCountsBffRequest request, CancellationToken cancellationToken)
        {
            // The response type is the body itself, so any field the handler adds appears in the
            // reply with no change to this action.
            return await mediator.Request<GetAllServerTaskApprovalCountsBffRequest, GetAllServerTaskApprovalCountsBffResponse>(request, cancellationToken);
        }
    }
}
