/*
 * Handles DELETE connectionagent/registrations/{agentIdValue} by sending the bound
 * DeleteConnectionAgentRegistrationCommand to the mediator and returning its response as it is. It
 * shares the Experimental and feature-toggle attributes with the create and list controllers.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Orca;
using Octopus.Core.Orca.MessageContracts;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Attributes;

namespace CalvaDor.Web.Controllers.ConnectionAgents
{
    [Experimental]
    [FeatureToggle(typeof(UseOrcaProxyFeatureToggle))]
    public class DeleteConnectionAgentRegistrationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public DeleteConnectionAgentRegistrationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The agentIdValue segment reaches the handler only by binding into the command, since it
        /// is the action's one parameter besides the token.
        /// </summary>
        [HttpDelete("connectionagent/registrations/{agentIdValue}")]
        public async Task<DeleteConnectionAgentRegistrationResponse> DeleteConnectionAgentRegistration(
            DeleteConnectionAgentRegistrationCommand command,
            CancellationToken cancellationToken)
        {
            return await mediator.Do(command, cancellationToken);
        }
    }
}
