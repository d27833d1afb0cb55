/*
 * Looks up the approval attached to a server task on GET tasks/{id}/servertaskapproval, where id
 * names the task rather than the approval.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Approvals;
using Octopus.Core.Features.Approvals.MessageContracts;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ServerTaskApprovals
{
    [FeatureToggle(typeof(OctopusApprovalsFeatureToggle))]
    public class GetServerTaskApprovalByTaskIdController : SpaceScopedApiController
    {
        private readonly IMediator mediator;

        public GetServerTaskApprovalByTaskIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("tasks/{id}/servertaskapproval")]
        public async Task<GetServerTaskApprovalByTaskIdResponse?> GetServerTaskApprovalByTaskId(GetServerTaskApprovalByTaskIdRequest request,
            CancellationToken cancellationToken)
        {
            // The whole response object is returned rather than an inner resource. The nullable
            // return type allows a null result to reach the caller unchanged.
            return await mediator.Request<GetServerTaskApprovalByTaskIdRequest, GetServerTaskApprovalByTaskIdResponse>(request, cancellationToken);
        }
    }
}
