/*
 * Updates one approval on PUT servertaskapprovals/{serverTaskApprovalId}/approvals/{id} by sending
 * ModifyApprovalCommand through the mediator's Do path and returning the updated ApprovalResource.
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
    public class ModifyApprovalController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public ModifyApprovalController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The get-by-id action uses the same route template; PUT requests come here and GET
        /// requests go to the lookup.
        /// </summary>
        [HttpPut("servertaskapprovals/{serverTaskApprovalId}/approvals/{id}")]
        public async Task<ApprovalResource> ModifyApproval(ModifyApprovalCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do(command, cancellationToken);
        }
    }
}
