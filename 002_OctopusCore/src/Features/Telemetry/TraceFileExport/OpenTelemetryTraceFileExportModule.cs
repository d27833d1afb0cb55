/*
 * Autofac module registering the trace file export services. The pipeline provider and the
 * configuration applier are each single instances per root lifetime scope, shared by all
 * consumers. The configuration store is exposed through its interface and created fresh for each
 * dependency.
 */
using Autofac;
using Octopus.Core.Features.Configuration.OpenTelemetry;
using Octopus.Core.Model.Configuration.OpenTelemetry;

namespace Octopus.Core.Features.Telemetry.TraceFileExport;

public class OpenTelemetryTraceFileExportModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<OpenTelemetryTraceFileExportPipelineProvider>().InstancePerRootLifetimeScope();

        builder.RegisterType<OpenTelemetryTraceFileExportConfigurationApplier>().InstancePerRootLifetimeScope();
        builder.RegisterType<OpenTelemetryTraceFileExportConfigurationStore>()
            .As<IOpenTelemetryTraceFileExportConfigurationStore>()
            .InstancePerDependency();
    }
}
