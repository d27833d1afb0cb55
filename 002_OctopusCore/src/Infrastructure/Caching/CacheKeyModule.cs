/*
 * Registers the cache key services: the retriever is shared as one instance per root lifetime
 * scope, while the rotator and the invalidator get a new instance in each lifetime scope that
 * resolves them.
 */
using Autofac;
using Octopus.Core.Modules;

namespace Octopus.Core.Infrastructure.Caching
{
    public class CacheKeyModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<CacheKeyRetriever>()
                .As<ICacheKeyRetriever>()
                .InstancePerRootLifetimeScope();
            
            builder.RegisterType<CacheKeyRotator>()
                .As<ICacheKeyRotator>()
                .InstancePerLifetimeScope();
            
            builder.RegisterType<KeyedCacheInvalidator>()
                .As<ICacheInvalidator>()
                .InstancePerLifetimeScope();
        }
    }
}
