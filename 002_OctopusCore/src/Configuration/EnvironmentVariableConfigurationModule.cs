/*
 * Finds every concrete Octopus type implementing IEnvironmentVariableConfiguration and registers
 * each under its own type and under that interface. Each instance is filled from environment
 * variables when first activated, then shared per root lifetime scope.
 */
using System.Linq;
using Autofac;
using Octopus.Core.Infrastructure.AssemblyScanning;

namespace Octopus.Core.Configuration;

public class EnvironmentVariableConfigurationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder
            .RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => t.IsAssignableTo<IEnvironmentVariableConfiguration>()).ToArray())
            .AsSelf()
            .As<IEnvironmentVariableConfiguration>()
            .OnActivating(e =>
            {
                // Population runs on activation, so the properties are already overwritten from
                // the environment before any consumer receives the instance.
                EnvironmentVariableConfigurationSource.Populate(e.Instance, Core.Properties.EnvironmentVariables.TryGetOrDefault);
            })
            .InstancePerRootLifetimeScope();
    }
}
