/*
 * Runs a piece of work against a dependency resolved from a child Autofac lifetime scope set up
 * for one SpacePartitionsDefinition. Each call opens a new scope that registers the given
 * definition and makes IOctopusRelationalTransaction resolve to a thrown
 * ResolvedTransactionInSpaceContextException. It then resolves TDependency from that scope, passes
 * it to the action, and disposes the scope once the action finishes, either synchronously or when
 * its task completes.
 */
using System;
using Autofac;
using Octopus.Core;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Infrastructure.Spaces
{
    public class SpaceContextSwitcher : ISpaceContextSwitcher
    {
        private readonly ILifetimeScope lifetimeScope;

        public SpaceContextSwitcher(ILifetimeScope lifetimeScope)
        {
            this.lifetimeScope = lifetimeScope;
        }

        public TReturn PerformInSpaceContext<TDependency, TReturn>(SpacePartitionsDefinition definition, Func<TDependency, TReturn> action)
        {
            using (var scope = lifetimeScope.BeginLifetimeScope(builder =>
            {
                // Registered inside the child scope, so components resolved here that take a
                // SpacePartitionsDefinition receive this one rather than the parent's.
                builder.RegisterInstance(definition).As<SpacePartitionsDefinition>();
                builder.Register<IOctopusRelationalTransaction>(c => throw new ResolvedTransactionInSpaceContextException())
                    .As<IOctopusRelationalTransaction>();
            }))
            {
                var tDependency = scope.Resolve<TDependency>();
                // The scope is disposed as soon as this returns, so a result that still uses
                // scope-owned objects afterwards, such as a deferred sequence, outlives them.
                return action.Invoke(tDependency);
            }
        }

        /// <summary>
        /// The asynchronous form of the above: the child scope lives until the action's task ends.
        /// </summary>
        public async Task<TReturn> PerformInSpaceContext<TDependency, TReturn>(SpacePartitionsDefinition definition, Func<TDependency, CancellationToken, Task<TReturn>> action, CancellationToken cancellationToken)
        {
            await using var scope = lifetimeScope.BeginLifetimeScope(builder =>
            {
                builder.RegisterInstance(definition).As<SpacePartitionsDefinition>();
                builder.Register<IOctopusRelationalTransaction>(c => throw new ResolvedTransactionInSpaceContextException())
                    .As<IOctopusRelationalTransaction>();
            });
            var tDependency = scope.Resolve<TDependency>();
            return await action(tDependency, cancellationToken);
        }
    }

    public class ResolvedTransactionInSpaceContextException : Exception
    {
        public ResolvedTransactionInSpaceContextException() : base("Attempted to resolve a transaction within a space context. Avoid resolving transactions (resolve IOctopusRelationalStore or IOctopusRelationalStore instead)")
        {
        }
    }
}
