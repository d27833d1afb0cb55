/*
 * Exposes the time at which a cached entry expires.
 */
using System;

namespace CalvaDor.Orchestration.Logging.Processors.Caching
{
    public interface ICacheExpiry
    {
        DateTimeOffset Expires { get; }
    }
}
