/*
 * Lists approval policies in a space for GET approvalpolicies. It passes the bound
 * ListApprovalPoliciesRequest to the mediator and returns a PaginatedCollection, so the handler
 * decides what each page contains.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ApprovalPolicies.MessageContracts;
using Octopus.Core.Features.Approvals;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.ApprovalPolicies
{
    [FeatureToggle(typeof(OctopusApprovalsFeatureToggle))]    
    public class ListApprovalPoliciesController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public ListApprovalPoliciesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Shares this route with the POST in the create controller; only the HTTP verb separates
        /// listing from creating.
        /// </summary>
        [HttpGet("approvalpolicies")]
        public async Task<PaginatedCollection<ApprovalPolicyResource>> ListApprovalPolicies(ListApprovalPoliciesRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
