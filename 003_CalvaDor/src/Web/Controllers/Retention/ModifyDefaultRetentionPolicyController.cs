/*
 * Modifies a default retention policy by sending the bound command through the mediator's Do and
 * returning the Policy that the response carries.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Retention.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Retention
{
    public class ModifyDefaultRetentionPolicyController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public ModifyDefaultRetentionPolicyController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// This PUT is the write side of the GET retentionpolicies route. Here the id segment picks
        /// the policy, whereas the read route has no path parameter.
        /// </summary>
        [HttpPut("retentionpolicies/{id}")]
        public async Task<SpaceDefaultRetentionPolicyResource> ModifyDefaultRetentionPolicy(ModifyDefaultRetentionPolicyCommand command, CancellationToken cancellationToken)
        {
            ModifyDefaultRetentionPolicyResponse response = await mediator.Do<ModifyDefaultRetentionPolicyCommand, ModifyDefaultRetentionPolicyResponse>(command, cancellationToken);
            return response.Policy;
        }
    }
}
