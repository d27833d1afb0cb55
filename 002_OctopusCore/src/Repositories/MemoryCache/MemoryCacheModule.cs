/*
 * Autofac module that registers the Microsoft.Extensions.Options services and one IMemoryCache.
 * MemoryCache takes an IOptions<MemoryCacheOptions>, which the option registrations here can
 * supply.
 */
using Autofac;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace Octopus.Core.Repositories.MemoryCache;

public class MemoryCacheModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // When ModuleGuard.Add returns false, none of the registrations below are made.
        if (!ModuleGuard.Add(builder, this))
        {
            return;
        }

        base.Load(builder);

        builder.RegisterGeneric(typeof(Microsoft.Extensions.Options.OptionsManager<>))
            .As(typeof(IOptions<>))
            .InstancePerRootLifetimeScope();
        // IOptionsSnapshot is per lifetime scope, so its options are rebuilt for each scope, while
        // IOptions stays one per root scope.
        builder.RegisterGeneric(typeof(Microsoft.Extensions.Options.OptionsManager<>))
            .As(typeof(IOptionsSnapshot<>))
            .InstancePerLifetimeScope();
        builder.RegisterGeneric(typeof(Microsoft.Extensions.Options.OptionsMonitor<>))
            .As(typeof(IOptionsMonitor<>))
            .InstancePerRootLifetimeScope();
        // With no lifetime given, Autofac creates a new factory on each resolve.
        builder.RegisterGeneric(typeof(Microsoft.Extensions.Options.OptionsFactory<>))
            .As(typeof(IOptionsFactory<>));
        builder.RegisterGeneric(typeof(Microsoft.Extensions.Options.OptionsCache<>))
            .As(typeof(IOptionsMonitorCache<>))
            .InstancePerRootLifetimeScope();
        // One cache per root scope, shared by every component that resolves IMemoryCache from it.
        builder.RegisterType<Microsoft.Extensions.Caching.Memory.MemoryCache>()
            .As<IMemoryCache>()
            .InstancePerRootLifetimeScope();
    }
}
