/*
 * Each GetExecutor call returns whatever the injected parameterless factory produces; the class
 * keeps no other state.
 */
using System;

namespace Octopus.Core.Infrastructure.UnitsOfWork;

internal class SystemScopedUnitOfWorkExecutorProvider : ISystemScopedUnitOfWorkExecutorProvider
{
    readonly Func<ISystemScopedUnitOfWorkExecutor> systemScopedUnitOfWorkFactory;

    public SystemScopedUnitOfWorkExecutorProvider(Func<ISystemScopedUnitOfWorkExecutor> systemScopedUnitOfWorkFactory)
    {
        this.systemScopedUnitOfWorkFactory = systemScopedUnitOfWorkFactory;
    }

    public ISystemScopedUnitOfWorkExecutor GetExecutor() => systemScopedUnitOfWorkFactory(); 
}
