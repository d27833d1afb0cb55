/*
 * Serves GET approvalpolicies/{id} in a space. It sends the bound GetApprovalPolicyByIdRequest
 * through the mediator's Request path, the query counterpart of Do, and returns the
 * ApprovalPolicyResource it yields.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ApprovalPolicies.MessageContracts;
using Octopus.Core.Features.Approvals;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ApprovalPolicies
{
    [FeatureToggle(typeof(OctopusApprovalsFeatureToggle))]
    public class GetApprovalPolicyByIdController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public GetApprovalPolicyByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("approvalpolicies/{id}")]        
        public async Task<ApprovalPolicyResource> GetApprovalPolicyById(GetApprovalPolicyByIdRequest request,  CancellationToken cancellationToken)
        {
            // The action adds nothing to the result, so any lookup or missing-id handling happens
            // in the request's handler.
            return await mediator.Request(request, cancellationToken);            
        }
    }
}
