/*
 * Accepts POST connectionagent/registrations, sends the bound command to the mediator and wraps
 * the response in a created result. The class is marked Experimental and carries the same
 * feature-toggle attribute as the list and delete controllers for registrations.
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
    public class CreateConnectionAgentRegistrationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public CreateConnectionAgentRegistrationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("connectionagent/registrations")]
        public async Task<CreatedResult<ConnectionAgentRegistrationResource>> CreateConnectionAgentRegistration(
            CreateConnectionAgentRegistrationCommand command,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);
            // The location given is the app-relative collection path, where "~" stands for the
            // application base, rather than a URL for the new registration. The mediator response
            // becomes the result's value.
            return Created("~/api/connectionagent/registrations", response);
        }
    }
}
