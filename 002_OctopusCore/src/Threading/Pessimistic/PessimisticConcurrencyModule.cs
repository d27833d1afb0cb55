/*
 * Registers both cluster-wide mutexes and the node-wide named mutex provider as one shared
 * instance per root lifetime scope, so every consumer on a node uses the same name map.
 */
using Autofac;

namespace Octopus.Core.Threading.Pessimistic;

public class PessimisticConcurrencyModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        builder.RegisterType<ThrottledClusterWideMutex>().As<IThrottledClusterWideMutex>().InstancePerRootLifetimeScope();
        builder.RegisterType<NonThrottledClusterWideMutex>().As<INonThrottledClusterWideMutex>().InstancePerRootLifetimeScope();
        builder.RegisterType<NodeWideNamedMutexProvider>().As<INodeWideNamedMutexProvider>().InstancePerRootLifetimeScope();
    }
}
