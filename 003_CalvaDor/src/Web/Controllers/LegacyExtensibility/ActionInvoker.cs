/*
 * Picks the async action invoker type for an action type from the runtime type of an endpoint
 * invocation, and returns it as a closed generic Type rather than an instance. Generic invocations
 * are matched by their exact open generic definition and pass their type argument on. Other
 * invocations are matched by type tests in a fixed order, and anything unmatched throws
 * ArgumentException.
 */
using System;
using System.Linq;
using CalvaDor.Extensibility;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;

namespace CalvaDor.Web.Controllers.LegacyExtensibility
{
    public static class ActionInvoker
    {
        public static Type GetInvokerType(Type actionType, IEndpointInvocation invocation)
        {
            var invocationType = invocation.GetType();
            // Only the runtime type's own genericity counts here. A non-generic class deriving
            // from one of the generic invocations goes to the else branch, and a generic
            // invocation matching neither definition below falls through to the throw.
            if (invocationType.IsGenericType)
            {
                // Anonymous<bool> or Secured<bool>
                var genericTypeDefinition = invocationType.GetGenericTypeDefinition();
                // Both definitions take one type argument, so Single() returns it. For example, an
                // invocation of type AnonymousWhenEnabledEndpointInvocation<T> with action A
                // yields AnonymousWhenEnabledAsyncActionInvoker<A, T>.
                if (genericTypeDefinition == typeof(AnonymousWhenEnabledEndpointInvocation<>))
                {
                    // AnonymousWhenEnabledAsyncActionInvoker<{actionType}, {TFeatureToggle.GetType()}>
                    return typeof(AnonymousWhenEnabledAsyncActionInvoker<,>).MakeGenericType(actionType, invocationType.GenericTypeArguments.Single());
                }

                if (genericTypeDefinition == typeof(SecuredWhenEnabledEndpointInvocation<>))
                {
                    // SecuredWhenEnabledAsyncActionInvoker<{actionType, TFeatureToggle.GetType()}>
                    return typeof(SecuredWhenEnabledAsyncActionInvoker<,>).MakeGenericType(actionType, invocationType.GenericTypeArguments.Single());
                }
            }
            else
            {
                // The is tests also match derived types, so the first check that fits decides the
                // invoker.
                if (invocation is AnonymousEndpointInvocation)
                {
                    // AnonymousAsyncActionInvoker<{actionType}>
                    return typeof(AnonymousAsyncActionInvoker<>).MakeGenericType(actionType);
                }

                if (invocation is SecuredEndpointInvocation)
                {
                    // SecuredAsyncActionInvoker<{actionType}>
                    return typeof(SecuredAsyncActionInvoker<>).MakeGenericType(actionType);
                }

                if (invocation is SecuredWithConfigureServerPermissionEndpointInvocation)
                {
                    // SecuredWithConfigureServerPermissionAsyncActionInvoker<{actionType}>
                    return typeof(SecuredWithConfigureServerPermissionAsyncActionInvoker<>).MakeGenericType(actionType);
                }
            }

            throw new ArgumentException($"Unrecognized invocation type: '{invocation.GetType()}'", nameof(invocation));
        }
    }
}
