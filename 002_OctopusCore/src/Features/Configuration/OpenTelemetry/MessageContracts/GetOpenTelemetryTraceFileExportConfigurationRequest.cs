/*
 * An empty message that asks for the trace file export settings; its generic arguments tie it to
 * its response type.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.OpenTelemetry.MessageContracts;

[MessageContract]
public class GetOpenTelemetryTraceFileExportConfigurationRequest : IRequest<GetOpenTelemetryTraceFileExportConfigurationRequest,
    GetOpenTelemetryTraceFileExportConfigurationResponse>, ISystemScoped
{
}
