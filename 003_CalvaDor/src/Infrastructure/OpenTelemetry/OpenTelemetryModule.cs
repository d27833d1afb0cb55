/*
 * Registers metrics and telemetry services. These are the thread-pool exhaustion monitor, the
 * Prometheus and OTLP-proxy web contributors, the shared meter, every scanned IMetricProducer, and
 * the database size and row-count recorders.
 */
using System.Diagnostics.Metrics;
using System.Linq;
using Autofac;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Infrastructure.Hosting;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.ThreadPoolExhaustion;
using Octopus.Core.Modules;
using CalvaDor.Extensibility.Web.Api;
using Module = Autofac.Module;

namespace CalvaDor.Infrastructure.OpenTelemetry
{
    public class OpenTelemetryModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Exposed both as itself and as a hosted service. With one instance per root scope,
            // both services resolve to the same object, so the instance the host starts is the one
            // others receive.
            builder.RegisterType<ThreadPoolExhaustionMonitor>()
                .As<ThreadPoolExhaustionMonitor>()
                .As<IOctopusHostedService>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<PrometheusExporterWebServiceContributor>()
                .As<IContributeToWebServices>();

            builder.RegisterType<OtlpProxy.WebServiceContributor>()
                .As<IContributeToWebServices>();
            
            // A single meter named CalvaDor is shared for the process lifetime.
            builder.Register(_ => new Meter("CalvaDor"))
                .As<Meter>()
                .InstancePerRootLifetimeScope();
 
            // Every non-abstract Octopus type implementing IMetricProducer is registered as itself
            // and as IMetricProducer, one instance per root scope, so a new producer needs no
            // manual registration.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes
                    .Where(t => t.IsAssignableTo<IMetricProducer>()).ToArray())
                .AsSelf()
                .As<IMetricProducer>()
                .InstancePerRootLifetimeScope();

            // Unlike the root-scoped registrations, each resolve of OtlpProxy creates a new
            // instance.
            builder.RegisterType<OtlpProxy>()
                .InstancePerDependency();

            builder.RegisterType<DatabaseTableSizeMetricRecorder>()
                .As<IDatabaseTableSizeMetricRecorder>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<DatabaseTableRowCountMetricRecorder>()
                .As<IDatabaseTableRowCountRecorder>()
                .InstancePerRootLifetimeScope();
        }
    }
}
