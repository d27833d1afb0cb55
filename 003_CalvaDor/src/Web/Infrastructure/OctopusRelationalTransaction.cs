/*
 * Wraps a raw relational transaction so that queries run through the base query executor, using a
 * context built from all space partitions, the given principal and a type restriction resolver.
 * Create opens a child lifetime scope, resolves the resolver from it, and passes that scope to the
 * new instance, which owns it from then on. Dispose ends the scope first and then disposes the raw
 * transaction. Commit only forwards to the raw transaction.
 */
using Autofac;
using JetBrains.Annotations;
using Nevermore;
using Nevermore.AST;
using Octopus.Core.Diagnostics.RelationalStorage;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence.Relational;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Infrastructure
{
    public class OctopusRelationalTransaction : OctopusQueryExecutor, IOctopusRelationalTransaction
    {
        readonly IRelationalTransaction rawTransaction;
        readonly ILifetimeScope lifetimeScope;

        public static IOctopusRelationalTransaction Create(
            [NotNull] IRelationalTransaction rawTransaction,
            [NotNull] IUnScopedPrincipalFactory principalFactory,
            [NotNull] ISpacePartitionsFactory spacePartitionFactory,
            [NotNull] IAllSpacePartitions allSpacePartitions,
            [NotNull] IOctopusPrincipalInternal principal,
            [NotNull] ILifetimeScope scope)
        {
            // The child scope lives as long as this transaction, so the resolver and anything
            // resolved from this scope stay usable until Dispose.
            var permissionCheckScope = scope.BeginLifetimeScope();
            var typeResolver = permissionCheckScope.Resolve<ITypeRestrictionResolver>();
            return new OctopusRelationalTransaction(rawTransaction,
                principalFactory,
                spacePartitionFactory,
                new OctopusQueryContext(allSpacePartitions, principal, true, typeResolver),
                permissionCheckScope);
        }

        OctopusRelationalTransaction(
            IRelationalTransaction rawTransaction,
            IUnScopedPrincipalFactory principalFactory,
            ISpacePartitionsFactory spacePartitionFactory,
            OctopusQueryContext context,
            ILifetimeScope scope) : base(rawTransaction, principalFactory, spacePartitionFactory, context)
        {
            lifetimeScope = scope;
            this.rawTransaction = rawTransaction;
        }
        public void Dispose()
        {
            lifetimeScope.Dispose();
            rawTransaction.Dispose();
        }

        public void Commit()
        {
            rawTransaction.Commit();
        }
    }
}
