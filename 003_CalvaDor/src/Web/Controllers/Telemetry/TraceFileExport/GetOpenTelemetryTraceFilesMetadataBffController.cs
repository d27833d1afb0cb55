/*
 * Serves GET open-telemetry-trace-file-export/metadata by forwarding
 * GetOpenTelemetryTraceFilesMetadataBffRequest to the mediator and returning its response
 * unchanged. It carries the same FeatureToggle attribute as the trace-file delete endpoint, so
 * both are tied to OpenTelemetryTraceFileExportFeatureToggle.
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
public class GetOpenTelemetryTraceFilesMetadataBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public GetOpenTelemetryTraceFilesMetadataBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("open-telemetry-trace-file-export/metadata")]
    public async Task<GetOpenTelemetryTraceFilesMetadataBffResponse> GetOpenTelemetryTraceFilesMetadataBff(GetOpenTelemetryTraceFilesMetadataBffRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request(request, cancellationToken);
    }
}
