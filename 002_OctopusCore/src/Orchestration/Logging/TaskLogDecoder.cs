/*
 * Reads task log entries from a set of files and returns them as one list in time order. Files are
 * opened for reading while still allowing other writers, and each one is decoded by the injected
 * encoder, which throws on an incomplete line.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Octopus.Core.Model.Logging;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Orchestration.Logging;

public class TaskLogDecoder(ILogEncoder logEncoder) : ITaskLogDecoder
{
    public IReadOnlyList<(CorrelationId correlationId, ActivityLogEntry entry)> DecodeLogEntriesFromFiles(IEnumerable<string> filePaths)
    {
        // All streams and readers are added to this collection and disposed when the method
        // returns; ToList runs the whole query first, so every file is read before anything is
        // closed.
        using var disposables = new DisposableCollection();
        // Files are sorted by path before decoding, and OrderBy is a stable sort, so entries with
        // equal OccurredAt times keep their file-path order and then their order within each file.
        return filePaths
            .OrderBy(f => f)
            .Select(filePath => disposables.Add(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            .Select(stream => disposables.Add(new StreamReader(stream)))
            .Select(reader => logEncoder.DecodeAll(reader, IncompleteLogStrategy.ThrowOnIncompleteLine))
            .Select(e => e)
            .SelectMany(e => e)
            .OrderBy(e => e.entry.OccurredAt)
            .ToList();
    }
}
