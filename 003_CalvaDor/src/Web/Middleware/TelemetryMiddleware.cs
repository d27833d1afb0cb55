/*
 * Times each request up to the moment its response starts and logs the duration. It records the
 * duration as web request telemetry under the route's attribute template and adds a Server-Timing
 * header. The constructor builds a case-insensitive map from "controller/action" to template once,
 * from the registered action descriptors. The timing work runs in a Response.OnStarting callback
 * registered before the rest of the pipeline executes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Routing;
using Octopus.Core.Features.Telemetry.Performance;
using Serilog;
using Serilog.Events;

namespace CalvaDor.Web.Middleware
{
    class TelemetryMiddleware
    {
        private readonly ILogger logger;
        readonly RequestDelegate next;
        readonly IPerformanceTelemetry performanceTelemetry;

        /// <summary>
        /// TryAdd keeps the first template when two actions share controller and action names;
        /// actions without attribute routes map to null.
        /// </summary>
        private readonly Dictionary<string, string> routeToPattern = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public TelemetryMiddleware(RequestDelegate next, IPerformanceTelemetry performanceTelemetry, IActionDescriptorCollectionProvider actionDescriptorCollectionProvider, ILogger logger)
        {
            this.next = next;
            this.performanceTelemetry = performanceTelemetry;
            this.logger = logger;

            foreach (var item in actionDescriptorCollectionProvider.ActionDescriptors.Items)
            {
                routeToPattern.TryAdd(
                    item.RouteValues["controller"] + "/" + item.RouteValues["action"],
                    item.AttributeRouteInfo?.Template);
            }
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var watch = Stopwatch.StartNew();
            // OnStarting runs just before headers are sent, so the Server-Timing header can still
            // be written and the measured time excludes writing the body.
            context.Response.OnStarting(
                state =>
                {
                    var httpContext = (HttpContext) state;
                    watch.Stop();
                    // Durations over 1000 ms log at Information and the rest at Verbose; for
                    // example, 1500 ms is Information and 800 ms is Verbose.
                    logger.Write(watch.ElapsedMilliseconds > 1000 ? LogEventLevel.Information : LogEventLevel.Verbose, "Request took {Elapsed:000}ms", watch.ElapsedMilliseconds);
                    var routeKey = $"{httpContext.GetRouteValue("controller")}/{httpContext.GetRouteValue("action")}";
                    routeToPattern.TryGetValue(routeKey, out var routeName);
                    // When the key is unknown or maps to no template, for example a request with
                    // no route values giving the key "/", nothing is recorded.
                    if (!string.IsNullOrEmpty(routeName))
                        performanceTelemetry.RecordWebRequest(routeName, httpContext.Request.Method, httpContext.Response.StatusCode, watch.ElapsedMilliseconds);
                    // https://httptoolkit.com/blog/http-performance-headers/
                    httpContext.Response.Headers["Server-Timing"] = $"total;dur={watch.ElapsedMilliseconds}";
                    return Task.CompletedTask;
                },
                context);

            await next(context);
        }
    }
}
