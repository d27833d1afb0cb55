/*
 * Handles PUT telemetryconfiguration by passing the bound ModifyTelemetryConfigurationCommand to
 * the mediator's Do and returning the TelemetryConfigurationResource from the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.Telemetry.MessageContracts;
using Octopus.Core.Resources.Telemetry;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.Configuration.Telemetry
{
    public class ModifyTelemetryConfigurationController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public ModifyTelemetryConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("telemetryconfiguration")]
        public async Task<TelemetryConfigurationResource> ModifyTelemetryConfiguration(
            [SwaggerRequestBody("The desired state of the Telemetry configuration")] ModifyTelemetryConfigurationCommand command,
            CancellationToken cancellationToken)
        {
            // The wrapper is dropped and its Resource returned, which is the same type the GET on
            // this route serves.
            return (await mediator.Do(command, cancellationToken)).Resource;
        }
    }
}
