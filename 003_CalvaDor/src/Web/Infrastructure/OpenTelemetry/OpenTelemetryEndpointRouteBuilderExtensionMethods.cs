/*
 * Maps the Prometheus scraping middleware as a routed endpoint by building a separate application
 * pipeline branch for it and attaching that branch to the endpoint route builder under a display
 * name.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace CalvaDor.Web.Infrastructure.OpenTelemetry
{
    // Extensions are mostly copy/pasted from https://github.com/dotnet/aspnetcore/blob/release/9.0/src/ObservabilityMiddleware/src/MetricsMiddleware/OpenTelemetryApplicationBuilderExtensions.cs
    // We are doing this so that we can get the application builder and then register routing path.
    static class OpenTelemetryEndpointRouteBuilderExtensionMethods
    {
        const string DefaultDisplayName = "Open Telemetry";
        const string EndpointPattern = "/metrics";
        
        public static IEndpointConventionBuilder MapOpenTelemetry(
            this IEndpointRouteBuilder endpoints, string pattern)
        {
            if (endpoints == null)
            {
                throw new ArgumentNullException(nameof(endpoints));
            }

            // Only the exact, case-sensitive pattern "/metrics" is accepted; any other value
            // throws ArgumentException before anything is mapped.
            if (!pattern.Equals(EndpointPattern, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    $"Cannot provide a custom pattern for Open Telemetry. It must always be '{EndpointPattern}'.",
                    nameof(pattern));
            }

            // The branch pipeline holds just the scraping middleware, and its built delegate
            // becomes the endpoint handler.
            var requestDelegate = endpoints.CreateApplicationBuilder()
                .UseOpenTelemetryPrometheusScrapingEndpoint().Build();

            return endpoints.Map(pattern, requestDelegate).WithDisplayName(DefaultDisplayName);
        }
    }
}
