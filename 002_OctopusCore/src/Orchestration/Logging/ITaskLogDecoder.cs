using System.Collections.Generic;
using Octopus.Core.Model.Logging;
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Orchestration.Logging;

public interface ITaskLogDecoder
{
    /// <summary>
    /// Fails on the first one that can not be read and is deemed missing.
    /// </summary>
    IReadOnlyList<(CorrelationId correlationId, ActivityLogEntry entry)> DecodeLogEntriesFromFiles(IEnumerable<string> filePaths);
}
