/*
 * Returns the approvals for one server task approval on GET
 * servertaskapprovals/{serverTaskApprovalId}/approvals by sending ListApprovalsRequest through the
 * mediator's Request path.
 */
using System.Collections.Generic;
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
    public class ListApprovalsController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public ListApprovalsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Unlike the approval-policy list, this returns a plain IList with no paging wrapper, so
        /// the handler's whole list goes back in one response.
        /// </summary>
        [HttpGet("servertaskapprovals/{serverTaskApprovalId}/approvals")]
        public async Task<IList<ApprovalResource>> ListApprovals(ListApprovalsRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
