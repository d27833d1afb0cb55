/*
 * Extends Autofac registration with scope guards, assembly filtering, instance tracking and
 * provenance registration. The two public guard methods attach OnPreparing handlers. On each
 * resolve, a handler reads the activation scope from the resolve request context and calls a
 * private assertion. The assertion throws NotSupportedException if the scope is the root, is
 * tagged "singleton", or carries a given tag. The error text names the component's typed services
 * through FormatServiceNames. InstancePerLifetimeScopeOnly combines per-scope sharing with the
 * root guard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Builder;
using Autofac.Core;
using Autofac.Core.Resolving.Pipeline;
using Autofac.Features.Scanning;
using Octopus.Core.Infrastructure.ResolutionTracking;
using Octopus.CoreUtilities.Extensions;

#nullable enable
namespace Octopus.Core.Modules;

public static class AutofacExtensionMethods
{
    /// <summary>
    /// Adds a scanning filter that keeps only types declared in the given assembly; Autofac
    /// requires a type to pass every filter, so earlier filters still apply.
    /// </summary>
    public static IRegistrationBuilder<TLimit, TScanningActivatorData, TRegistrationStyle> InAssembly<TLimit,
        TScanningActivatorData, TRegistrationStyle>(
        this IRegistrationBuilder<TLimit, TScanningActivatorData, TRegistrationStyle> registration,
        Assembly assembly) where TScanningActivatorData : ScanningActivatorData
    {
        if (registration == null)
            throw new ArgumentNullException(nameof(registration));

        registration.ActivatorData.Filters.Add(t => t.Assembly == assembly);
        return registration;
    }

    /// <summary>
    /// OnPreparing runs before every activation, so the check applies to each resolve, not just
    /// once at registration. If the context is not a ResolveRequestContext or has no activation
    /// scope, the check is skipped.
    /// </summary>
    public static IRegistrationBuilder<T, T2, T3> MustNotBeResolvedFromRootScopes<T, T2, T3>(
        this IRegistrationBuilder<T, T2, T3> registrationBuilder,
        string reason = "This component type must only be resolved from a child scope.")
    {
        return registrationBuilder.OnPreparing(eventArgs =>
        {
            if (eventArgs.Context is ResolveRequestContext resolveRequestContext &&
                resolveRequestContext.ActivationScope is { } lifetimeScope)
                lifetimeScope.AssertNotRootScope(eventArgs.Component.Services, reason);
        });
    }

    /// <summary>
    /// Works like the root guard but compares the activation scope's tag with scopeName; this
    /// method's default reason takes the place of the assertion's longer default.
    /// </summary>
    public static IRegistrationBuilder<T, T2, T3> MustNotBeResolvedFromNamedScope<T, T2, T3>(
        this IRegistrationBuilder<T, T2, T3> registrationBuilder,
        string scopeName,
        string reason = "This component type must not be resolved from this named scope.")
    {
        return registrationBuilder.OnPreparing(eventArgs =>
        {
            if (eventArgs.Context is ResolveRequestContext resolveRequestContext &&
                resolveRequestContext.ActivationScope is { } lifetimeScope)
                lifetimeScope.AssertNotNamedScope(scopeName, eventArgs.Component.Services, reason);
        });
    }

    /// <summary>
    /// Equals is called on the tag object, so a tag equal in value to scopeName matches, and a null
    /// tag never matches.
    /// </summary>
    static void AssertNotNamedScope(
        this ILifetimeScope lifetimeScope,
        string scopeName,
        IEnumerable<Service> services,
        string reason = "This component type must not be resolved from this named scope. Please consider resolving your service from an IUnitOfWorkExecutor to avoid long-running services.")
    {
        if (lifetimeScope.Tag?.Equals(scopeName) == true)
        {
            var serviceNames = FormatServiceNames(services);
            throw new NotSupportedException(
                $"Resolving {serviceNames} from this named scope {scopeName} is not permitted: {reason}");
        }
    }

    /// <summary>
    /// Same tag check as the services overload, but the message names one type directly.
    /// </summary>
    static void AssertNotNamedScope(
        this ILifetimeScope lifetimeScope,
        string scopeName, Type serviceType,
        string reason = "This component type must not be resolved from this named scope. Please consider resolving your service from an IUnitOfWorkExecutor to avoid long-running services.")
    {
        if (lifetimeScope.Tag?.Equals(scopeName) == true)
        {
            throw new NotSupportedException(
                $"Resolving {serviceType} from this named scope {scopeName} is not permitted: {reason}");
        }
    }

    /// <summary>
    /// Casts to the concrete LifetimeScope to reach RootLifetimeScope; any other ILifetimeScope
    /// implementation makes the direct cast throw InvalidCastException. A scope that is its own
    /// root, or is tagged "singleton", is refused.
    /// </summary>
    static void AssertNotRootScope(
        this ILifetimeScope lifetimeScope,
        IEnumerable<Service> services,
        string reason = "This component type must only be resolved from a child scope. Please consider resolving your service from an IUnitOfWorkExecutor to avoid long-running services.")
    {
        var ls = (Autofac.Core.Lifetime.LifetimeScope)lifetimeScope;
        if (ReferenceEquals(ls, ls.RootLifetimeScope) ||
            ls.Tag is "singleton")
        {
            var serviceNames = FormatServiceNames(services);
            throw new NotSupportedException(
                $"Resolving {serviceNames} from the root container or the \"singleton\" scope is not permitted: {reason}");
        }
    }

    static void AssertNotRootScope(this ILifetimeScope lifetimeScope,
        Type serviceType,
        string reason = "This component type must only be resolved from a child scope. Please consider resolving your service from an IUnitOfWorkExecutor to avoid long-running services.")
    {
        // Unlike the services overload, a scope of another type is rejected with
        // NotSupportedException instead of a cast failure.
        if (lifetimeScope is not Autofac.Core.Lifetime.LifetimeScope ls)
            throw new NotSupportedException("Expected lifetimeScope to be an LifetimeScope, not a Container");

        if (ReferenceEquals(ls, ls.RootLifetimeScope) ||
            ls.Tag is "singleton")
        {
            throw new NotSupportedException(
                $"Resolving {serviceType} from the root container or the \"singleton\" scope is not permitted: {reason}");
        }
    }

    /// <summary>
    /// Shares one instance per lifetime scope and refuses resolution from the root or "singleton"
    /// scope, so instances live only in child scopes.
    /// </summary>
    public static IRegistrationBuilder<T, T2, T3> InstancePerLifetimeScopeOnly<T, T2, T3>(
        this IRegistrationBuilder<T, T2, T3> registrationBuilder)
    {
        return registrationBuilder.InstancePerLifetimeScope()
            .MustNotBeResolvedFromRootScopes("This component type must only be resolved from a child scope.");
    }

    /// <summary>
    /// After each activation, resolves IObjectLifetimeTracker from the same context and passes it
    /// the new instance; if no tracker is registered, that resolve throws and the activation fails.
    /// </summary>
    public static IRegistrationBuilder<T, T2, T3> WatchForSuspiciousInstances<T, T2, T3>(
        this IRegistrationBuilder<T, T2, T3> registrationBuilder)
        where T : class
    {
        return
            registrationBuilder
                .OnActivated(args =>
                    args.Context
                        .Resolve<IObjectLifetimeTracker>()
                        .Track(args.Instance)
                );
    }

    /// <summary>
    /// Registers each of the given types (as Autofac's params overload does), so a filtered scan
    /// result can be passed without turning it into an array first.
    /// </summary>
    public static IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle> RegisterTypes(
        this ContainerBuilder builder,
        IEnumerable<Type> types)
    {
        // Calls Autofac's method by its full name, so the array reaches the params overload
        // instead of coming back into this IEnumerable overload.
        return Autofac.RegistrationExtensions.RegisterTypes(builder, types.ToArray());
    }

    public static ContainerBuilder RegisterProvenance(
        this ContainerBuilder builder,
        object source,
        Guid? uniqueId = default)
    {
        // Uses the runtime type of source, not its declared type, as the provenance type.
        return RegisterProvenance(builder, source.GetType(), uniqueId);
    }

    public static ContainerBuilder RegisterProvenance(
        this ContainerBuilder builder,
        Type sourceType,
        Guid? uniqueId = default)
    {
        // A missing id is generated only when the instance is first created. With root-scope
        // sharing, that happens once per container. If this is called more than once, Autofac
        // resolves the last registration by default.
        builder.Register(_ => new ContainerProvenance(sourceType, uniqueId ?? Guid.NewGuid()))
            .InstancePerRootLifetimeScope();

        return builder;
    }

    static string FormatServiceNames(IEnumerable<Service> services)
    {
        // Only TypedService entries count, so keyed services are left out. For example, IFoo and
        // IBar give "(IFoo, IBar)", IFoo alone gives "IFoo", and no typed services give "this
        // service".
        var serviceTypes = services.OfType<TypedService>().Select(s => s.ServiceType).ToArray();
        var serviceNames = serviceTypes switch
        {
            { Length: 0 } => "this service",
            { Length: 1 } => serviceTypes.Single().Name,
            _ => $"({serviceTypes.Select(s => s.Name).StringJoin(", ")})",
        };
        return serviceNames;
    }
}
