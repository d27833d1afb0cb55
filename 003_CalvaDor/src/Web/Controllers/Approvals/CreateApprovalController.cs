/*
 * Records an approval against a server task approval on POST
 * servertaskapprovals/{serverTaskApprovalId}/approvals. It dispatches CreateApprovalCommand
 * through the mediator and answers 201 Created with the new ApprovalResource.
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
    public class CreateApprovalController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public CreateApprovalController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("servertaskapprovals/{serverTaskApprovalId}/approvals")]
        public async Task<CreatedResult<ApprovalResource>> CreateApproval(CreateApprovalCommand command, CancellationToken cancellationToken)
        {
            var result = await mediator.Do(command, cancellationToken);

            // The location is built from the result rather than the request path, so all three ids
            // come from the handler. For example, SpaceId S, ServerTaskApprovalId T and Id A give
            // ~/api/S/servertaskapprovals/T/approvals/A.
            var location = $"~/api/{result.SpaceId}/servertaskapprovals/{result.ServerTaskApprovalId}/approvals/{result.Id}";

            return Created(location, result);
        }
    }
}
