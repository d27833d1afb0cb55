/*
 * Caches server log writers by root correlation id. GetOrAdd takes a factory to build a writer for
 * an id that is not yet cached, and the cache also supports lookup, removal and enumeration.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Logging;

namespace CalvaDor.Orchestration.Logging;

public interface IServerLogWriterCache
{
    ICollection<IServerLogWriter> Values { get; }
    IServerLogWriter GetOrAdd(RootCorrelationId rootCorrelationId, Func<RootCorrelationId, IServerLogWriter> buildWriter);
    bool TryGetValue(RootCorrelationId rootCorrelationId, out IServerLogWriter? o);
    bool TryRemove(RootCorrelationId rootCorrelationId, out IServerLogWriter? o);
}
