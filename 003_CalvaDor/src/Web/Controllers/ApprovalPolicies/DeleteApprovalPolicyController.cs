/*
 * Handles DELETE approvalpolicies/{id} in a space: the bound DeleteApprovalPolicyCommand goes
 * through the mediator's Do path, and the DeleteApprovalPolicyResponse it yields is returned
 * unchanged as the body.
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
    /// <summary>
    /// Carries the approvals feature toggle attribute, like each approval and approval-policy
    /// controller in this folder.
    /// </summary>
    [FeatureToggle(typeof(OctopusApprovalsFeatureToggle))]
    public class DeleteApprovalPolicyController : SpaceScopedApiController
    {
        /// <summary>
        /// Injected mediator that routes the command to its handler; the controller keeps no other
        /// state.
        /// </summary>
        readonly IMediator mediator;

        public DeleteApprovalPolicyController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("approvalpolicies/{id}")]
        public async Task<DeleteApprovalPolicyResponse> DeleteApprovalPolicy(DeleteApprovalPolicyCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do(command, cancellationToken);
        }
    }
}
