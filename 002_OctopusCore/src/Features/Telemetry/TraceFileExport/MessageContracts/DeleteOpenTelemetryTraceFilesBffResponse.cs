/*
 * Empty message contract returned for the delete command; it carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Telemetry.TraceFileExport.MessageContracts;

[MessageContract]
public class DeleteOpenTelemetryTraceFilesBffResponse
{
}
