/*
 * Fetches one server task approval by its own id on GET servertaskapprovals/{id}, querying the
 * mediator and returning the ServerTaskApproval from its reply.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Approvals;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Approvals;

namespace CalvaDor.Web.Controllers.ServerTaskApprovals
{
    [FeatureToggle(typeof(OctopusApprovalsFeatureToggle))]
    public class GetServerTaskApprovalByIdController : SpaceScopedApiController
    {
        private readonly IMediator mediator;

        public GetServerTaskApprovalByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        [HttpGet("servertaskapprovals/{id}")]
        public async Task<ServerTaskApprovalResource?> GetServerTaskApprovalById(GetServerTaskApprovalByIdRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetServerTaskApprovalByIdRequest, GetServerTaskApprovalByIdResponse>(request, cancellationToken);
            // The approval is nullable and passed through as is. This action does not map a
            // missing approval to any particular status code.
            return response.ServerTaskApproval;
        }
    }
}
