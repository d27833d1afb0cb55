/*
 * Logs each HTTP request twice: a Verbose line when it starts and a summary once the rest of the
 * pipeline finishes, whether it succeeded or threw. The logger is enriched with the enabled
 * instance toggles and, when present, the User-Agent. It later gains the route template that
 * downstream code stores in HttpContext.Items. The summary carries protocol, method, host, path,
 * whether the request was aborted, status code, duration and user name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Octopus.FeatureToggles;
using Serilog;
using Serilog.Events;

namespace CalvaDor.Web.Middleware
{
    public class RequestLoggingMiddleware
    {
        readonly RequestDelegate next;

        public RequestLoggingMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        public async Task InvokeAsync(
            HttpContext httpContext,
            ILogger logger,
            IEnumerable<InstanceFeatureToggle> featureToggles)
        {
            var loggerWithContext = logger.ForContext<RequestLoggingMiddleware>();

            var stopwatch = Stopwatch.StartNew();
            var request = httpContext.Request;

            var protocol = request.IsHttps ? "HTTPS" : "HTTP";
            var host = request.Host.ToString();
            var method = request.Method;
            var path = request.Path;

            var enabledToggles = GetEnabledToggles(featureToggles);
            // Toggle names are listed with their trailing "FeatureToggle" removed.
            loggerWithContext = loggerWithContext.ForContext("EnabledFeatureToggles", enabledToggles);

            var userAgent = UserAgentParser.GetUserAgentHeaderValue(httpContext.Request.Headers);
            if (userAgent != null)
            {
                loggerWithContext = loggerWithContext.ForContext("UserAgent", userAgent);
            }

            loggerWithContext.Verbose("{HttpProtocol} {HttpMethod} to {HttpHost}{RequestPath} starting...",
                protocol,
                method,
                host,
                path);

            Exception? exception = null;

            try
            {
                await next(httpContext);
            }
            catch (Exception e)
            {
                exception = e;
                // The exception is only recorded for the summary and is rethrown unchanged, so
                // upstream handlers still see it.
                throw;
            }
            finally
            {
                // Read in finally, after next, because the template is stored only once routing
                // has run downstream; when it is absent the logged property is null.
                httpContext.Items.TryGetValue(HttpContextKeys.RouteTemplateKey, out var routeTemplate);

                loggerWithContext = loggerWithContext.ForContext("RouteTemplate", routeTemplate);

                // Only a thrown exception raises the summary to Error; an error that was handled
                // and returned as a 500 status still logs at Information.
                var logLevel = exception == null ? LogEventLevel.Information : LogEventLevel.Error;
                var duration = stopwatch.Elapsed;
                // The cast truncates toward zero, so 1234.9 ms becomes 1234.
                var elapsed = (int)duration.TotalMilliseconds;
                var response = httpContext.Response;
                
                loggerWithContext.Write(logLevel,
                    exception,
                    "{HttpProtocol} {HttpMethod} to {HttpHost}{RequestPath} {RequestResult} with {StatusCode} in {Duration} ({Elapsed:0}ms) by {Username}",
                    protocol,
                    method,
                    host,
                    path,
                    httpContext.RequestAborted.IsCancellationRequested ? "aborted" : "completed",
                    response.StatusCode,
                    duration,
                    elapsed,
                    httpContext.User.Identity?.Name ?? "<anonymous>");
            }
        }

        static IEnumerable<string> GetEnabledToggles(IEnumerable<InstanceFeatureToggle> featureToggles)
        {
            // The pattern is anchored at the end: "FooFeatureToggle" becomes "Foo", while
            // "FeatureToggleFoo" stays unchanged.
            var commonSuffix = new Regex("FeatureToggle$"); // because no one likes having redundant information in logs
            // Only toggles whose IsEnabled is true are listed.
            return featureToggles.Where(ft => ft.IsEnabled).Select(ft => commonSuffix.Replace(ft.Name, string.Empty));
        }
    }
}
