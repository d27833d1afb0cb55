/*
 * Registers the behavioural telemetry settings provider and configuration store with the
 * container.
 */
using Autofac;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Config;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry;

public class BehaviouralTelemetryModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        // Instance-per-dependency gives every consumer its own provider instance rather than a
        // shared one.
        builder.RegisterType<BehaviouralTelemetryConfigurationSettingsProvider>().As<IConfigurationSettingsProvider>().InstancePerDependency();
        builder.RegisterType<BehaviouralTelemetryConfigurationStore>().As<IBehaviouralTelemetryConfigurationStore>().InstancePerDependency();
    }
}
