/*
 * Autofac module that registers the platform hub connection store under its interface, with one
 * instance per lifetime scope.
 */
using Autofac;

namespace Octopus.Core.Model.Configuration.PlatformHubConnection;

public class PlatformHubConnectionConfigurationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<PlatformHubConnectionConfigurationStore>()
            .As<IPlatformHubConnectionConfigurationStore>()
            .InstancePerLifetimeScope();
    }
}
