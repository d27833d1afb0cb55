/*
 * Empty, system-scoped command that carries no parameters and is answered by an empty response.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Telemetry.TraceFileExport.MessageContracts;

[MessageContract]
public class DeleteOpenTelemetryTraceFilesBffCommand : ICommand<DeleteOpenTelemetryTraceFilesBffCommand, DeleteOpenTelemetryTraceFilesBffResponse>, ISystemScoped
{
}
