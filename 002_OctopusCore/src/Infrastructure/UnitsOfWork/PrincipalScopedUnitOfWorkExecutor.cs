/*
 * Unit-of-work executor for one principal: it builds a principal-scoped lifetime scope provider
 * from the injected factory and hands it to the base UnitOfWorkExecutor.
 */
using System;
using Octopus.Core.Model;
using Octopus.Core.Model.Users;

namespace Octopus.Core.Infrastructure.UnitsOfWork;

internal class PrincipalScopedUnitOfWorkExecutor : UnitOfWorkExecutor, IPrincipalScopedUnitOfWorkExecutor
{
    public PrincipalScopedUnitOfWorkExecutor(IOctopusPrincipalInternal octopusPrincipal, Func<IOctopusPrincipalInternal, IPrincipalScopedLifetimeScopeProvider>  principalScopedLifetimeScopeProviderFactory) : base(principalScopedLifetimeScopeProviderFactory(octopusPrincipal))
    {
    }
}
