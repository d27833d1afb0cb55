/*
 * Names a rate-limiting bucket on a class or method; bucket names are their type names, e.g.
 * "UploadsAndDownloads".
 */
using System;

namespace CalvaDor.Web.Infrastructure.RateLimiting
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public sealed class RateLimitingBucketAttribute : Attribute
    {
        public RateLimitingBucketAttribute(string bucketName)
        {
            BucketName = bucketName;
        }

        public string BucketName { get; }
    }
}
