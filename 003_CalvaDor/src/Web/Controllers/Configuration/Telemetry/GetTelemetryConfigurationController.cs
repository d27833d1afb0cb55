/*
 * Serves GET telemetryconfiguration by sending the bound request to the mediator and returning the
 * TelemetryConfigurationResource held in the response's Resource.
 * ModifyTelemetryConfigurationController handles PUT on the same route.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.Telemetry.MessageContracts;
using Octopus.Core.Resources.Telemetry;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Configuration.Telemetry
{
    public class GetTelemetryConfigurationController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetTelemetryConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("telemetryconfiguration")]
        public async Task<TelemetryConfigurationResource> GetTelemetryConfiguration(GetTelemetryConfigurationRequest request, CancellationToken cancellationToken)
        {
            // The cancellation token follows the request-abort signal, so a dropped connection can
            // cancel the handler.
            return (await mediator.Request(request, cancellationToken)).Resource;
        }
    }
}
