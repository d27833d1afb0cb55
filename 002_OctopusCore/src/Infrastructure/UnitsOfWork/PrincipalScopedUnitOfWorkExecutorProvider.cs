/*
 * Each GetExecutor call invokes the injected factory with the given principal. Whether executors
 * are new or shared therefore depends on how the container supplies that factory; this class keeps
 * no other state.
 */
using System;
using Octopus.Core.Model.Users;

namespace Octopus.Core.Infrastructure.UnitsOfWork;

internal class PrincipalScopedUnitOfWorkExecutorProvider : IPrincipalScopedUnitOfWorkExecutorProvider
{
    readonly Func<IOctopusPrincipalInternal, IPrincipalScopedUnitOfWorkExecutor> principalScopedUnitOfWorkFactory;

    public PrincipalScopedUnitOfWorkExecutorProvider(Func<IOctopusPrincipalInternal, IPrincipalScopedUnitOfWorkExecutor> principalScopedUnitOfWorkFactory)
    {
        this.principalScopedUnitOfWorkFactory = principalScopedUnitOfWorkFactory;
    }
    public IPrincipalScopedUnitOfWorkExecutor GetExecutor(IOctopusPrincipalInternal octopusPrincipal)
    {
        return principalScopedUnitOfWorkFactory(octopusPrincipal);
    }
}
