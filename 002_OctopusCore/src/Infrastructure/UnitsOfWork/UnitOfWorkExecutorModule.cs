/*
 * Autofac module that registers the unit-of-work executor and its system- and principal-scoped
 * executors, executor providers and lifetime-scope providers, each under its interface, whenever
 * the module is added to a ContainerBuilder.
 */
using Autofac;
using Octopus.Core.Modules;

namespace Octopus.Core.Infrastructure.UnitsOfWork;

public class UnitOfWorkExecutorModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // UnitOfWorkExecutor uses InstancePerLifetimeScopeOnly, an extension from
        // Octopus.Core.Modules; every other registration below is InstancePerDependency, so each
        // resolve creates a new instance.
        builder.RegisterType<UnitOfWorkExecutor>()
            .As<IUnitOfWorkExecutor>()
            .InstancePerLifetimeScopeOnly();

        builder.RegisterType<SystemScopedUnitOfWorkExecutorProvider>()
            .As<ISystemScopedUnitOfWorkExecutorProvider>()
            .InstancePerDependency();

        builder.RegisterType<SystemScopedUnitOfWorkExecutor>()
            .As<ISystemScopedUnitOfWorkExecutor>()
            .InstancePerDependency();

        // SystemScopedLifetimeScopeProvider is exposed only as IConfigurableLifetimeScopeProvider,
        // not under a system-named interface.
        builder.RegisterType<SystemScopedLifetimeScopeProvider>()
            .As<IConfigurableLifetimeScopeProvider>()
            .InstancePerDependency();

        builder.RegisterType<PrincipalScopedUnitOfWorkExecutorProvider>()
            .As<IPrincipalScopedUnitOfWorkExecutorProvider>()
            .InstancePerDependency();

        builder.RegisterType<PrincipalScopedUnitOfWorkExecutor>()
            .As<IPrincipalScopedUnitOfWorkExecutor>().InstancePerDependency();
        
        builder.RegisterType<PrincipalScopedLifetimeScopeProvider>()
            .As<IPrincipalScopedLifetimeScopeProvider>()
            .InstancePerDependency();
    }
}
