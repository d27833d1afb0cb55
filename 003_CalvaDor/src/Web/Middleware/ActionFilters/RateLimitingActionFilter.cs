/*
 * When the rate-limiting toggle is on, each action must first take a lease from a bucket before it
 * runs. A RateLimitingBucketAttribute on the action method or its declaring type names the bucket;
 * otherwise the default bucket is used. The wait is traced as an activity and timed, with a
 * warning if it takes over 250 ms. The lease is held while the action runs and released in
 * finally. With the toggle off, the action runs with no bucket involved.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Web.Infrastructure.RateLimiting;
using Serilog;
using Serilog.Events;

namespace CalvaDor.Web.Middleware.ActionFilters
{
    public class RateLimitingActionFilter : IAsyncActionFilter
    {
        readonly IRateLimitingBucket[] rateLimitingBuckets;
        readonly RateLimitingFeatureToggle featureToggle;
        readonly ILogger logger;

        public RateLimitingActionFilter(IRateLimitingBucket[] rateLimitingBuckets, RateLimitingFeatureToggle featureToggle, ILogger logger)
        {
            this.rateLimitingBuckets = rateLimitingBuckets;
            this.featureToggle = featureToggle;
            this.logger = logger;
        }

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            if (!featureToggle.IsEnabled)
            {
                await next();
                return;
            }

            // Stays null until a lease is obtained. If the wait throws, for example because the
            // request was aborted, there is nothing to release.
            System.IDisposable lease = null;
            try
            {
                using (ActivitySources.Default.StartActivity("RateLimitingActionFilter"))
                {
                    var bucket = ChooseBucketForRequest(context);
                    // Available and total slot counts are captured before waiting. The timed
                    // operation logs at verbose level and escalates to a warning past 250 ms.
                    using (var operation = logger.BeginTimedOperation("Acquiring rate-limiting slot in {RateLimitingBucket} ({AvailableSlots} available out of {TotalSlots})", bucket.Name, bucket.AvailableSlots, bucket.TotalSlots).WithLogEventLevel(LogEventLevel.Verbose).WithWarningDuration(TimeSpan.FromMilliseconds(250)))
                    {
                        lease = await bucket.Wait(context.HttpContext.RequestAborted);
                        operation.Complete();
                    }
                }
                                    
                // The action runs outside the activity and timing scopes, so they measure only the
                // wait. The lease is still held until the action finishes.
                await next();
            }
            finally
            {
                lease?.Dispose();
            }
        }

        IRateLimitingBucket ChooseBucketForRequest(ActionExecutingContext actionExecutingContext)
        {
            string bucketName = null;
            if (actionExecutingContext.ActionDescriptor is ControllerActionDescriptor action)
            {
                // An attribute on the method takes precedence over one on the declaring type. Only
                // the first attribute of each is used.
                var isRateLimitingAttribute = action.MethodInfo.GetCustomAttributes<RateLimitingBucketAttribute>().FirstOrDefault() ?? action.MethodInfo.DeclaringType?.GetCustomAttributes<RateLimitingBucketAttribute>().FirstOrDefault();
                bucketName = isRateLimitingAttribute?.BucketName;
            }

            // With no attribute or an unknown name, the default bucket is used. Single throws
            // unless exactly one bucket is marked as default.
            return rateLimitingBuckets.FirstOrDefault(b => b.Name == bucketName) ?? rateLimitingBuckets.Single(b => b.IsDefaultBucket);            
        }
    }
}
