/*
 * Wires the configuration store into Autofac. One memory cache instance is kept per root lifetime
 * scope and shared by every child scope. Resolving IConfigurationStore returns a
 * RawConfigurationStore wrapped in RawConfigurationStoreCacheDecorator.
 */
using Autofac;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Repositories.MemoryCache;
using Octopus.Data.Storage.Configuration;

namespace Octopus.Core.Repositories;

public class RawConfigurationStoreModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        builder.RegisterModule<MemoryCacheModule>();
        // A per-child-scope registration here would give each scope its own empty cache.
        builder.RegisterType<RawConfigurationStoreMemoryCache>().As<IRawConfigurationStoreMemoryCache>().InstancePerRootLifetimeScope();
        builder.RegisterType<RawConfigurationStore>().As<IConfigurationStore>();
        builder.RegisterDecorator<RawConfigurationStoreCacheDecorator, IConfigurationStore>();
    }
}
