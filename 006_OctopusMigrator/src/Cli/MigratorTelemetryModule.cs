/*
 * Registers behavioural-telemetry services. The end-user id generator, both string anonymizers and
 * MigratorAmplitudeAnalyticsService (as itself) are built new on every resolve. The debug
 * telemetry configuration is one instance shared across the root scope. The base Autofac
 * Module.Load adds nothing, so the order of these calls does not matter.
 */
using Autofac;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;

namespace Octopus.Migrator.Cli;

public class MigratorTelemetryModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        builder.RegisterType<EndUserIdGenerator>().As<IEndUserIdGenerator>().InstancePerDependency();
        builder.RegisterType<AmplitudeInstanceScopedStringAnonymizer>().As<IInstanceScopedStringAnonymizer>().InstancePerDependency();
        builder.RegisterType<AmplitudeStringAnonymizer>().As<IStringAnonymizer>().InstancePerDependency();
        builder.RegisterType<MigratorAmplitudeAnalyticsService>().AsSelf().InstancePerDependency();
        builder.RegisterType<DebugBehaviouralTelemetryConfiguration>().As<IDebugBehaviouralTelemetryConfiguration>().InstancePerRootLifetimeScope();
    }
}
