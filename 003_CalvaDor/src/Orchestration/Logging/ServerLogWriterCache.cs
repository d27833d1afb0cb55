using System;
using System.Collections.Concurrent;
using Octopus.Core.Model.Logging;

namespace CalvaDor.Orchestration.Logging
{
    // Defining our own interface lets us control the 'assignability' of IWriter objects to ConcurrentDictionary<,> because of variance,
    // and lets us declare another outer variance-modifying interface (i.e. IServerLogStorage, IRollingServerLogStorage) which also exposes custom members.
    public class ServerLogWriterCache : ConcurrentDictionary<RootCorrelationId, IServerLogWriter>, IServerLogWriterCache
    {
        /// <summary>
        /// A concurrent GetOrAdd may call buildWriter more than once, but only one result is
        /// stored.
        /// </summary>
        IServerLogWriter IServerLogWriterCache.GetOrAdd(RootCorrelationId rootCorrelationId, Func<RootCorrelationId, IServerLogWriter> buildWriter)
        {
            return base.GetOrAdd(rootCorrelationId, buildWriter);
        }
        
        bool IServerLogWriterCache.TryRemove(RootCorrelationId rootCorrelationId, out IServerLogWriter o)
        {
            return base.TryRemove(rootCorrelationId, out o);
        }
    }
}
