/*
 * Fetches one approval under a server task approval for GET
 * servertaskapprovals/{serverTaskApprovalId}/approvals/{id}. It hands the bound
 * GetApprovalByIdRequest to the mediator and returns its ApprovalResource as is.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Approvals;
using Octopus.Core.Features.Approvals.MessageContracts;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Approvals
{
    [FeatureToggle(typeof(OctopusApprovalsFeatureToggle))]
    public class GetApprovalByIdController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public GetApprovalByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("servertaskapprovals/{serverTaskApprovalId}/approvals/{id}")]        
        public async Task<ApprovalResource> GetApprovalById(GetApprovalByIdRequest request,  CancellationToken cancellationToken)
        {
            // The action itself does not check that the approval belongs to serverTaskApprovalId;
            // any such check rests with the request handler.
            return await mediator.Request(request, cancellationToken);            
        }
    }
}
