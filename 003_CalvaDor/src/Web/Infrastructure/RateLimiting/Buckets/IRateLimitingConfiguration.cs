/*
 * Supplies the minimum and maximum concurrent request counts for rate limiting.
 */
namespace CalvaDor.Web.Infrastructure.RateLimiting.Buckets
{
    public interface IRateLimitingConfiguration
    {
        int MinimumConcurrentRequests { get; }
        int MaximumConcurrentRequests { get; }
    }
}
