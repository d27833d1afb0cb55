/*
 * Replaces an approval policy on PUT approvalpolicies/{id}: the ModifyApprovalPolicyCommand goes
 * through the mediator's Do path, and the updated ApprovalPolicyResource it returns becomes the
 * response body.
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
    public class ModifyApprovalPolicyController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public ModifyApprovalPolicyController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The same route template serves the get and delete actions; the verb chooses among them.
        /// </summary>
        [HttpPut("approvalpolicies/{id}")]
        public async Task<ApprovalPolicyResource> ModifyApprovalPolicy(ModifyApprovalPolicyCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do(command, cancellationToken);
        }
    }
}
