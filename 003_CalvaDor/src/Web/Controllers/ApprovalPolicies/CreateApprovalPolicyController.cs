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
    public class CreateApprovalPolicyController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public CreateApprovalPolicyController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("approvalpolicies")]
        public async Task<CreatedResult<ApprovalPolicyResource>> CreateApprovalPolicy(CreateApprovalPolicyCommand command, CancellationToken cancellationToken)
        {
            var resource = await mediator.Do(command, cancellationToken);
            
            // The Location is built from the request path and the id, so id ApprovalPolicies-1 gives
            // an absolute path under the space's approvalpolicies collection. The
            // created resource is also the body.
            return new CreatedResult<ApprovalPolicyResource>($"{Request.PathBase}{Request.Path}/{resource.Id}", resource);
        }
    }
}
