/*
 * Appends log entries for each correlation id; flushing is a separate call for that same id.
 */
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Model.Logging
{
    public interface IServerLogStorage
    {
        void Append(CorrelationId correlationId, ActivityLogEntry entry);
        void Flush(CorrelationId correlationId);
    }
}
