/*
 * Registers the lifetime scope provider, passing the IGuidanceState type to
 * InheritedScopeLifetimeScopeProvider.
 */
using Autofac;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Modules;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.Infrastructure.Orchestration.UnitsOfWork
{
    public class LifetimeScopeModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // ctx.Resolve<ILifetimeScope>() returns the scope doing the resolve, so each provider
            // is tied to the scope it was created in.
            builder.Register(ctx => new InheritedScopeLifetimeScopeProvider(ctx.Resolve<ILifetimeScope>(),
                    new[] { typeof(IGuidanceState) }))
                .InstancePerLifetimeScopeOnly()
                .As<ILifetimeScopeProvider>();
        }
    }
}
