/*
 * Parameterless, system-scoped request whose handler answers with the total size and oldest
 * timestamp of trace files.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Telemetry.TraceFileExport.MessageContracts;

[MessageContract]
public record GetOpenTelemetryTraceFilesMetadataBffRequest : IRequest<GetOpenTelemetryTraceFilesMetadataBffRequest, GetOpenTelemetryTraceFilesMetadataBffResponse>, ISystemScoped;
