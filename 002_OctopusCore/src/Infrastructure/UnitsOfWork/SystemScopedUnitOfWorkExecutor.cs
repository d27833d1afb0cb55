/*
 * Unit-of-work executor backed by a system-scoped lifetime scope provider.
 * WithAdditionalConfiguration forwards each callback to that provider and returns this executor,
 * so calls can be chained before it runs work.
 */
using System;
using Autofac;

namespace Octopus.Core.Infrastructure.UnitsOfWork;

internal class SystemScopedUnitOfWorkExecutor : UnitOfWorkExecutor, ISystemScopedUnitOfWorkExecutor
{
    readonly IConfigurableLifetimeScopeProvider lifetimeScope;

    public SystemScopedUnitOfWorkExecutor(IConfigurableLifetimeScopeProvider lifetimeScope) : base(lifetimeScope) =>
        this.lifetimeScope = lifetimeScope;

    public ISystemScopedUnitOfWorkExecutor WithAdditionalConfiguration(Action<ContainerBuilder> configuration)
    {
        lifetimeScope.WithAdditionalConfiguration(configuration);
        return this;
    }
}
