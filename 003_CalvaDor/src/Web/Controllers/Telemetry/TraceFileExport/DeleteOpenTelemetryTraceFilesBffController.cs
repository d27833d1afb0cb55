/*
 * Serves DELETE open-telemetry-trace-file-export/files by handing
 * DeleteOpenTelemetryTraceFilesBffCommand to the mediator, and returns nothing. The class carries
 * FeatureToggle with OpenTelemetryTraceFileExportFeatureToggle, which ties the endpoint to that
 * toggle.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Telemetry.TraceFileExport.MessageContracts;
using Octopus.Core.Features.Telemetry.TraceFileExport;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Telemetry.TraceFileExport;

[FeatureToggle(typeof(OpenTelemetryTraceFileExportFeatureToggle))]
public class DeleteOpenTelemetryTraceFilesBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public DeleteOpenTelemetryTraceFilesBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Any handler response is discarded; the caller sees only completion or an exception.
    /// </summary>
    [HttpDelete("open-telemetry-trace-file-export/files")]
    public async Task DeleteOpenTelemetryTraceFilesBff(DeleteOpenTelemetryTraceFilesBffCommand command, CancellationToken cancellationToken)
    {
        await mediator.Do(command, cancellationToken);
    }
}
