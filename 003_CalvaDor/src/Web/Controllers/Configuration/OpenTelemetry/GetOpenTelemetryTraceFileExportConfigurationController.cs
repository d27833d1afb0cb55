/*
 * Serves GET configuration/open-telemetry-trace-file-export by handing the bound request to the
 * mediator's Request path. It returns the whole response rather than unwrapping a resource, unlike
 * most configuration getters here.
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
    /// Carries OpenTelemetryTraceFileExportFeatureToggle, the same toggle used by the download and
    /// modify controllers for this feature, so all three carry the same gating attribute.
    /// </summary>
    [FeatureToggle(typeof(OpenTelemetryTraceFileExportFeatureToggle))]
    public class GetOpenTelemetryTraceFileExportConfigurationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetOpenTelemetryTraceFileExportConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("configuration/open-telemetry-trace-file-export")]
        public async Task<GetOpenTelemetryTraceFileExportConfigurationResponse> GetOpenTelemetryTraceFileExportConfiguration(GetOpenTelemetryTraceFileExportConfigurationRequest request, CancellationToken cancellationToken)
            => await mediator.Request<GetOpenTelemetryTraceFileExportConfigurationRequest, GetOpenTelemetryTraceFileExportConfigurationResponse>(request, cancellationToken);
    }
}
