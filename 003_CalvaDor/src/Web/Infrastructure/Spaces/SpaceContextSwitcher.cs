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

        /// <summary>
        /// Runs the action in a child scope that sees the given partitions definition; the scope is
        /// disposed when the action returns.
        /// </summary>
        public TReturn PerformInSpaceContext<TDependency, TReturn>(SpacePartitionsDefinition definition, Func<TDependency, TReturn> action)
        {
            using (var scope = lifetimeScope.BeginLifetimeScope(builder =>
            {
                builder.RegisterInstance(definition).As<SpacePartitionsDefinition>();
                // Any attempt to resolve a transaction inside this scope throws, so space-scoped
                // work cannot pick up an outer transaction.
                builder.Register<IOctopusRelationalTransaction>(c => throw new ResolvedTransactionInSpaceContextException())
                    .As<IOctopusRelationalTransaction>();
            }))
            {
                // The dependency must be used within the action; it is disposed along with the
                // scope.
                var tDependency = scope.Resolve<TDependency>();
                return action.Invoke(tDependency);
            }
        }
    }

    public class ResolvedTransactionInSpaceContextException : Exception
    {
        public ResolvedTransactionInSpaceContextException() : base("Attempted to resolve a transaction within a space context. Avoid resolving transactions (resolve IOctopusRelationalStore or IOctopusRelationalStore instead)")
        {
        }
    }
}
