/*
 * Immutable concurrency bounds, built by RateLimitingModule from environment variables, that
 * InteractiveRequestRateLimitingBucket uses to bound its slot count.
 */
namespace CalvaDor.Web.Infrastructure.RateLimiting.Buckets
{
    internal class RateLimitingConfiguration : IRateLimitingConfiguration
    {
        public RateLimitingConfiguration(int minimumConcurrentRequests, int maximumConcurrentRequests)
        {
            MinimumConcurrentRequests = minimumConcurrentRequests;
            MaximumConcurrentRequests = maximumConcurrentRequests;
        }

        public int MinimumConcurrentRequests { get; }

        public int MaximumConcurrentRequests { get; }
    }
}
