/*
 * Handles PUT configuration/open-telemetry-trace-file-export by passing the bound
 * ModifyOpenTelemetryTraceFileExportConfigurationCommand to the mediator's Do path and returning
 * the command's response whole.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.OpenTelemetry.MessageContracts;
using Octopus.Core.Features.Telemetry.TraceFileExport;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Configuration.OpenTelemetry
{
    /// <summary>
    /// Uses the same feature toggle attribute as the GET on this route, so reading and changing
    /// this configuration are gated together.
    /// </summary>
    [FeatureToggle(typeof(OpenTelemetryTraceFileExportFeatureToggle))]
    public class ModifyOpenTelemetryTraceFileExportConfigurationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public ModifyOpenTelemetryTraceFileExportConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Uses the same route as the GET controller, and the PUT verb is what selects this action.
        /// </summary>
        [HttpPut("configuration/open-telemetry-trace-file-export")]
        public async Task<ModifyOpenTelemetryTraceFileExportConfigurationResponse> ModifyOpenTelemetryTraceFileExportConfiguration(ModifyOpenTelemetryTraceFileExportConfigurationCommand command, CancellationToken cancellationToken)
            => await mediator.Do<ModifyOpenTelemetryTraceFileExportConfigurationCommand, ModifyOpenTelemetryTraceFileExportConfigurationResponse>(command, cancellationToken);
    }
}
