/*
 * Wraps a raw relational store: mappings, connection string, pool size and the listing of current
 * transactions are forwarded unchanged, while each transaction it begins is wrapped by
 * OctopusRelationalTransaction.Create with the principal, partitions, factories and lifetime scope
 * injected here. The Nevermore IRelationalStore overloads are implemented explicitly by calling
 * the public ones, so callers that hold only the Nevermore interface still get the wrapped
 * transaction.
 */
using System;
using System.Data;
using System.Text;
using Autofac;
using JetBrains.Annotations;
using Nevermore;
using Nevermore.Mapping;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Infrastructure
{
    public class OctopusRelationalStore : IOctopusRelationalStore
    {
        private readonly IRawRelationalStore relationalStoreImplementation;
        /// <summary>
        /// Lazy, so the principal is resolved when the first transaction is begun rather than when
        /// the store is built, and that value is reused afterwards.
        /// </summary>
        private readonly Lazy<IOctopusPrincipalInternal> principal;
        private readonly IUnScopedPrincipalFactory principalFactory;
        private readonly IAllSpacePartitions allSpacePartitions;
        private readonly ISpacePartitionsFactory spacePartitionFactory;
        private readonly ILifetimeScope scope;

        public OctopusRelationalStore(
            IRawRelationalStore relationalStoreImplementation,
            Lazy<IOctopusPrincipalInternal> principal,
            IUnScopedPrincipalFactory principalFactory,
            IAllSpacePartitions allSpacePartitions,
            ISpacePartitionsFactory spacePartitionFactory,
            IFullTableCache fullTableCache,
            ILifetimeScope scope)
        {
            this.relationalStoreImplementation = relationalStoreImplementation;
            this.principal = principal;
            this.principalFactory = principalFactory;
            this.allSpacePartitions = allSpacePartitions;
            this.spacePartitionFactory = spacePartitionFactory;
            this.scope = scope;
            FullTableCache = fullTableCache;
        }

        public DocumentMap GetMappingFor(Type type)
        {
            return relationalStoreImplementation.GetMappingFor(type);
        }

        public string ConnectionString => relationalStoreImplementation.ConnectionString;
        public int MaxPoolSize => relationalStoreImplementation.MaxPoolSize;

        public void WriteCurrentTransactions(StringBuilder sb)
        {
            relationalStoreImplementation.WriteCurrentTransactions(sb);
        }

        public DocumentMap GetMappingFor<T>()
        {
            return relationalStoreImplementation.GetMappingFor<T>();
        }

        public IOctopusRelationalTransaction BeginTransaction(
            RetriableOperation retriableOperation = RetriableOperation.Delete | RetriableOperation.Select,
            [CanBeNull] string name = null)
        {
            // Unless told otherwise, only deletes and selects are marked retriable.
            return WrapInOctopusRelationalTransaction(relationalStoreImplementation.BeginTransaction(retriableOperation, name));
        }

        public IOctopusRelationalTransaction BeginTransaction(
            IsolationLevel isolationLevel,
            RetriableOperation retriableOperation = RetriableOperation.Delete | RetriableOperation.Select,
            [CanBeNull] string name = null)
        {
            return WrapInOctopusRelationalTransaction(relationalStoreImplementation.BeginTransaction(isolationLevel, retriableOperation, name));
        }

        public IFullTableCache FullTableCache { get; }

        IOctopusRelationalTransaction WrapInOctopusRelationalTransaction(IRelationalTransaction innerTransaction)
        {
            // Reading principal.Value here is what triggers the lazy principal resolution on first
            // use.
            return OctopusRelationalTransaction.Create(innerTransaction, principalFactory, spacePartitionFactory, allSpacePartitions, principal.Value, scope);
        }

        // Nevermore's IRelationalStore explicit implementation
        IRelationalTransaction IRelationalStore.BeginTransaction(IsolationLevel isolationLevel, RetriableOperation retriableOperation, string name)
        {
            // Goes through the public overload, so the returned transaction is the wrapped one,
            // not the raw one.
            return BeginTransaction(isolationLevel, retriableOperation, name);
        }

        // Nevermore's IRelationalStore explicit implementation
        IRelationalTransaction IRelationalStore.BeginTransaction(RetriableOperation retriableOperation, string name)
        {
            return BeginTransaction(retriableOperation, name);
        }
    }
}
