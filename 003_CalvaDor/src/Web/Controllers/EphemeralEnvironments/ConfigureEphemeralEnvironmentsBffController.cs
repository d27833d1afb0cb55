/*
 * Handles a POST that configures ephemeral environments for one project. The bound command goes to
 * the mediator and its response is returned as is, so all validation and work live in the handler
 * the mediator resolves.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Api.Features;

namespace CalvaDor.Web.Controllers.EphemeralEnvironments
{
    public class ConfigureEphemeralEnvironmentsBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public ConfigureEphemeralEnvironmentsBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("projects/{projectId}/ephemeral-environments/configure")]
        public async Task<ConfigureEphemeralEnvironmentsBffResponse> ConfigureEphemeralEnvironmentsBff(ConfigureEphemeralEnvironmentsBffCommand command, CancellationToken cancellationToken)
        {
            // The cancellation token reaches the handler, so an aborted request can stop it.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
