using System;
using Octopus.Core.Model.Logging;
using CalvaDor.Orchestration.Logging.Processors.Caching;
using Octopus.Time;

namespace CalvaDor.Orchestration.Logging.Processors
{
    //This processor implementation does nothing except ensure the lifetime of the output
    //of the chain that it extends so that used within the caching framework, it will cause the
    //instance to remain in the cache until the Expires property has been expired.
    public class ExtendCacheExpiry : ILogEntryProcessor, ICacheExpiry
    {
        static readonly TimeSpan CacheExpiryExtension = TimeSpan.FromMinutes(1);
        readonly IClock _clock;
        readonly ILogEntryProcessor _next;
        
        public ExtendCacheExpiry(IClock clock, ILogEntryProcessor next)
        {
            _clock = clock;
            _next = next;
            // Setting Expires at construction gives a new instance one minute of life even before
            // it processes any entry.
            ExtendExpiry();
        }

        public DateTimeOffset Expires { get; private set; }
        
        void ExtendExpiry()
        {
            Expires = _clock.GetUtcTime().Add(CacheExpiryExtension);
        }

        public void Process(string correlationId, ActivityLogEntry entry)
        {
            ExtendExpiry();
            // A null next processor is allowed. In that case the only effect of Process is to
            // extend the expiry.
            _next?.Process(correlationId, entry);
        }

        public void Flush()
        {
            _next?.Flush();
        }

        public void Dispose()
        {
            _next?.Dispose();
        }
    }
}
