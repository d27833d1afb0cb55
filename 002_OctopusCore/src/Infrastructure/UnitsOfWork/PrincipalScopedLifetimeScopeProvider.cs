/*
 * Builds a child Autofac lifetime scope tied to one principal. That principal is registered as the
 * scope's single IOctopusPrincipalInternal and, wrapped in PropagatedOctopusPrincipalProvider, as
 * its IOctopusPrincipalProvider.
 */
using Autofac;
using Octopus.Core.Model;
using Octopus.Core.Model.Users;
using Octopus.Core.Security;

namespace Octopus.Core.Infrastructure.UnitsOfWork;

internal class PrincipalScopedLifetimeScopeProvider : IPrincipalScopedLifetimeScopeProvider
{
    readonly IOctopusPrincipalInternal octopusPrincipal;
    readonly ILifetimeScope lifetimeScope;

    public PrincipalScopedLifetimeScopeProvider(IOctopusPrincipalInternal octopusPrincipal, ILifetimeScope lifetimeScope)
    {
        this.octopusPrincipal = octopusPrincipal;
        this.lifetimeScope = lifetimeScope;
    }
    
    public ILifetimeScope Build()
    {
        return lifetimeScope.BeginLifetimeScope(builder =>
        {
            builder.Register(_ => octopusPrincipal).As<IOctopusPrincipalInternal>().SingleInstance();
            builder.Register(_ => new PropagatedOctopusPrincipalProvider(octopusPrincipal)).As<IOctopusPrincipalProvider>().SingleInstance();
        });
    }
    
    /// <summary>
    /// Autofac delegate factory: the caller supplies the principal, and the container fills in the
    /// parent lifetime scope.
    /// </summary>
    public delegate PrincipalScopedLifetimeScopeProvider Factory(IOctopusPrincipalInternal octopusPrincipal);
}
