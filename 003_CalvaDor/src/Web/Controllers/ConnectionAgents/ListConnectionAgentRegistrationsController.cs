/*
 * Serves GET connectionagent/registrations by passing the bound request to the mediator and
 * returning the list of registration resources it yields. It carries the same Experimental and
 * feature-toggle attributes as the create and delete controllers.
 */
using System.Collections.Generic;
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
    public class ListConnectionAgentRegistrationsController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public ListConnectionAgentRegistrationsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("connectionagent/registrations")]
        public async Task<IList<ConnectionAgentRegistrationResource>> ListConnectionAgentRegistrations(
            ListConnectionAgentRegistrationsRequest request,
            CancellationToken cancellationToken)
        {
            // The mediator's response is itself the IList of registration resources, so nothing is
            // unwrapped here, unlike the section GETs that read a Resource property.
            return await mediator.Request(request, cancellationToken);
        }
    }
}
