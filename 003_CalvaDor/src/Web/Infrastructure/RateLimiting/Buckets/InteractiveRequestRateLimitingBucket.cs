/*
 * The default rate-limiting bucket, with its slot count derived from the SQL connection pool size.
 */
using Octopus.Core.Extensions;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Web.Infrastructure.RateLimiting.Buckets
{
    public class InteractiveRequestRateLimitingBucket : RateLimitingBucket
    {
        private readonly IRawRelationalStore store;
        private readonly IRateLimitingConfiguration rateLimitingConfiguration;

        public InteractiveRequestRateLimitingBucket(IRawRelationalStore store, IRateLimitingConfiguration rateLimitingConfiguration)
        {
            this.store = store;
            this.rateLimitingConfiguration = rateLimitingConfiguration;
        }

        /// <summary>
        /// Example: MaxPoolSize 100 gives 100 / 3 = 33 slots, then bounded by the configured
        /// minimum and maximum; with defaults 32 and int.MaxValue that stays 33. The base class
        /// reads this once, when its semaphore is first created.
        /// </summary>
        public override int TotalSlots => (store.MaxPoolSize / 3) // Assume that each interactive request will need 3 SQL connections.
            .Clamp(rateLimitingConfiguration.MinimumConcurrentRequests, rateLimitingConfiguration.MaximumConcurrentRequests);

        public override bool IsDefaultBucket { get; } = true;
    }
}
