using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Serilog;
using Serilog.AspNetCore.Ingestion;

namespace CalvaDor.Web.Infrastructure.Logging
{
    // Extensions are mostly copy/pasted from https://github.com/dotnet/aspnetcore/blob/release/9.0/src/ObservabilityMiddleware/src/MetricsMiddleware/OpenTelemetryApplicationBuilderExtensions.cs
    // We are doing this so that we can get the application builder and then register routing path.
    static class SerilogIngestionEndpointRouteBuilderExtensionMethods
    {
        const string DefaultDisplayName = "Serilog ingestion";

        /// <summary>
        /// Unlike the metrics mapping, this one accepts any route pattern.
        /// </summary>
        public static IEndpointConventionBuilder MapSerilogIngestion(
            this IEndpointRouteBuilder endpoints,
            string pattern,
            Action<SerilogIngestionOptions>? configureOptions = null)
        {
            if (endpoints == null)
            {
                throw new ArgumentNullException(nameof(endpoints));
            }

            // Builds its own branch pipeline so Serilog ingestion runs only on the mapped route.
            var requestDelegate = endpoints
                .CreateApplicationBuilder()
                .UseSerilogIngestion(configureOptions)
                .Build();

            return endpoints.Map(pattern, requestDelegate).WithDisplayName(DefaultDisplayName);
        }
    }
}
