using Microsoft.Extensions.DependencyInjection;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Web.Api;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;

namespace CalvaDor.Infrastructure.OpenTelemetry
{
    public class PrometheusExporterWebServiceContributor : IContributeToWebServices
    {
        /// <summary>
        /// Every metric exported here carries the service name "CalvaDor" as its resource.
        /// </summary>
        public void ContributeTo(IServiceCollection services)
        {
            AddMetrics(services.AddOpenTelemetry()
                .ConfigureResource(c => c.AddService("CalvaDor")));
        }

        static void AddMetrics(OpenTelemetryBuilder openTelemetryBuilder)
        {
            openTelemetryBuilder
                .WithMetrics(builder =>
                {
                    // The meters creates instruments that can be used to measure usage of custom metrics anywhere in the codebase - https://opentelemetry.io/docs/concepts/instrumentation/bridges/
                    builder
                        .AddMeter("CalvaDor")
                        .AddMeter("Microsoft.SemanticKernel*")
                        .AddPrometheusExporter();

                    // Adds instrumentation for NServiceBus
                    var toggle = new EnableNServiceBusMetricsFeatureToggle();
                    // The toggle is built directly rather than resolved, so its value is read
                    // once, when metrics are configured; changing it later needs a restart.
                    if (toggle.IsEnabled)
                    {
                        builder.AddMeter("NServiceBus.Core.Pipeline.Incoming");
                    }
                });
        }
    }
}
