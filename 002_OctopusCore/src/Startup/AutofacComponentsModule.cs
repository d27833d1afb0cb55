/*
 * Registers DisposableCollection with Autofac so that each lifetime scope resolves one shared
 * instance of it.
 */
using Autofac;
using Octopus.Core.Util;

namespace Octopus.Core.Startup;

public class AutofacComponentsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        builder.RegisterType<DisposableCollection>().InstancePerLifetimeScope();
    }
}
