// Stand-in for the Autofac helpers that came with the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Autofac.Builder;
using Autofac.Core;
using Autofac.Core.Lifetime;

namespace Autofac;

/// <summary>
/// The program's "root" lifetime scope: a scope begun once on the built container and tagged
/// "singleton", which lives as long as the container. Components registered per root lifetime
/// scope are shared by everything resolved inside it.
/// </summary>
public static class RootLifetimeScopeExtensions
{
    /// <summary>The tag of the root lifetime scope (the program's checks treat it as the root).</summary>
    public const string RootLifetimeScopeTag = "singleton";

    /// <summary>Begins the program's root lifetime scope on a built container.</summary>
    public static ILifetimeScope BeginRootLifetimeScope(this ILifetimeScope container)
        => container.BeginLifetimeScope(RootLifetimeScopeTag);

    /// <summary>Begins the program's root lifetime scope, adding registrations of its own.</summary>
    public static ILifetimeScope BeginRootLifetimeScope(this ILifetimeScope container, Action<ContainerBuilder> configurationAction)
        => container.BeginLifetimeScope(RootLifetimeScopeTag, configurationAction);

    /// <summary>
    /// One shared instance per root lifetime scope: the nearest enclosing scope tagged as the root,
    /// or the container itself when resolved outside any root scope.
    /// </summary>
    public static IRegistrationBuilder<TLimit, TActivatorData, TRegistrationStyle> InstancePerRootLifetimeScope<TLimit, TActivatorData, TRegistrationStyle>(
        this IRegistrationBuilder<TLimit, TActivatorData, TRegistrationStyle> registration)
    {
        registration.RegistrationData.Sharing = InstanceSharing.Shared;
        registration.RegistrationData.Lifetime = new RootScopeLifetime();
        return registration;
    }

    sealed class RootScopeLifetime : IComponentLifetime
    {
        public ISharingLifetimeScope FindScope(ISharingLifetimeScope mostNestedVisibleScope)
        {
            for (var scope = mostNestedVisibleScope; scope != null; scope = scope.ParentLifetimeScope)
            {
                if (Equals(scope.Tag, RootLifetimeScopeTag))
                    return scope;
            }

            return mostNestedVisibleScope.RootLifetimeScope;
        }
    }
}
