/*
 * Autofac module that wires up the deprecation feature: each discovered deprecation, the usage
 * tracker and the configuration source.
 */
using Autofac;
using Octopus.Core.Infrastructure.AssemblyScanning;

namespace Octopus.Core.Features.Deprecations;

public class DeprecationsModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        // Registers each non-abstract type that implements some IDeprecation<T>. Each is
        // registered as that closed interface, and as plain IDeprecation so handlers can take
        // IEnumerable<IDeprecation>. It is keyed by T and built fresh on each resolve.
        builder
            .RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDeprecation<>))).ToArray())
            .AsClosedTypesOf(typeof(IDeprecation<>))
            .As<IDeprecation>()
            .Keyed<IDeprecation>(type => type.GetInterfaces().First(i => i.IsClosedTypeOf(typeof(IDeprecation<>))).GetGenericArguments().Single())
            .InstancePerDependency();
        builder.RegisterType<DeprecationUsageTracker>()
            .As<IDeprecationUsageTracker>();
        builder.RegisterType<DeprecationsConfigurationSource>()
            .As<IDeprecationsConfigurationSource>();
    }
}
