/*
 * Reads a default retention policy of the requested type through the mediator's Request and
 * returns the SpaceDefaultRetentionPolicyResource held in the response's Policy.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Retention.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Retention
{
    public class GetDefaultRetentionPolicyByTypeController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetDefaultRetentionPolicyByTypeController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The template has no path parameter, so whatever selects the policy type must reach
        /// GetDefaultRetentionPolicyByTypeRequest through some part of the request other than the
        /// path.
        /// </summary>
        [HttpGet("retentionpolicies")]
        public async Task<SpaceDefaultRetentionPolicyResource> GetDefaultRetentionPolicyByType(GetDefaultRetentionPolicyByTypeRequest request, CancellationToken cancellationToken)
        {
            GetDefaultRetentionPolicyByTypeResponse response =
                await mediator.Request<GetDefaultRetentionPolicyByTypeRequest, GetDefaultRetentionPolicyByTypeResponse>(request, cancellationToken);
            return response.Policy;
        }
    }
}
