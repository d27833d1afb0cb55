/*
 * Encodes one correlation-tagged activity log entry as a string and decodes a reader back into
 * pairs. IncompleteLogStrategy chooses between throwing and stopping on a partial line.
 */
using System.Collections.Generic;
using System.IO;
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Model.Logging
{
    public enum IncompleteLogStrategy
    {
        ThrowOnIncompleteLine,
        BreakOnIncompleteLine
    }
    public interface ILogEncoder
    {
        string Encode(CorrelationId correlationId, ActivityLogEntry entry);
        IEnumerable<(CorrelationId correlationId, ActivityLogEntry entry)> DecodeAll(StreamReader reader, IncompleteLogStrategy incompleteLogStrategy);
    }
}
