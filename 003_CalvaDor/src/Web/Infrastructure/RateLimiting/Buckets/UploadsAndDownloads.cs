/*
 * Rate-limiting bucket with the base defaults: 32 slots and not the default bucket.
 */
namespace CalvaDor.Web.Infrastructure.RateLimiting.Buckets
{
    public class UploadsAndDownloads : RateLimitingBucket
    {
    }
}
