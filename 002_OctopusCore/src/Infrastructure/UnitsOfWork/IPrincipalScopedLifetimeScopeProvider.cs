using Autofac;

namespace Octopus.Core.Infrastructure.UnitsOfWork;

/// <summary>
/// Builds a child lifetime scope in which one principal is the current user, so the work run in
/// it acts as that user.
/// </summary>
public interface IPrincipalScopedLifetimeScopeProvider : ILifetimeScopeProvider
{
}
