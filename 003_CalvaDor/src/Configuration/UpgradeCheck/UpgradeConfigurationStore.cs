/*
 * Reads and writes the single UpgradeConfiguration document in the relational store, and records a
 * "changed" event with each update. The overloads without a transaction open and dispose their
 * own. The others work inside the caller's transaction. Both Update overloads go through
 * UpdateInternal, which stores the event before updating the document, and both commit.
 */
using System;
using Nevermore;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Upgrades;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Configuration.UpgradeCheck
{
    public class UpgradeConfigurationStore : IUpgradeConfigurationStore
    {
        readonly IRawRelationalStore relationalStore;
        readonly IEventStore eventStore;

        public UpgradeConfigurationStore(IRawRelationalStore relationalStore, IEventStore eventStore)
        {
            this.relationalStore = relationalStore;
            this.eventStore = eventStore;
        }

        public UpgradeConfiguration Get()
        {
            using (var transaction = relationalStore.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Update, nameof(UpgradeConfigurationStore)))
            {
                return Get(transaction);
            }
        }

        public UpgradeConfiguration Get(IRelationalTransaction transaction)
        {
            // Looks the document up by its fixed singleton id, so only that one record is ever
            // read.
            return transaction.LoadRequired<UpgradeConfiguration>(UpgradeConfiguration.SingletonId);
        }

        public void Update(UpgradeConfiguration upgradeConfiguration)
        {
            using (var transaction = relationalStore.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Update, nameof(UpgradeConfigurationStore)))
            {
                // With a transaction opened here, the flag is ignored: the event write and the
                // document update share the same transaction.
                UpdateInternal(_ => transaction, upgradeConfiguration);

                transaction.Commit();
            }
        }

        public void Update(IOctopusRelationalTransaction transaction, UpgradeConfiguration upgradeConfiguration)
        {
            // true yields the caller's transaction raised through AsUserWithAllPermissions, used
            // for the event write; false yields it unchanged, used for the document update.
            UpdateInternal(unrestricted =>
            {
                if (!unrestricted)
                    return transaction;
                return transaction.AsUserWithAllPermissions();
            }, upgradeConfiguration);

            // Commits the caller's transaction, so any other work pending on it is committed here
            // as well.
            transaction.Commit();
        }

        private void UpdateInternal(Func<bool, IQueryExecutor> getTransaction, UpgradeConfiguration upgradeConfiguration)
        {
            // The event is stored first, using the all-permissions transaction when one is
            // offered, and the document is updated afterwards.
            eventStore.Store(getTransaction(true), Event.Build(EventCategory.Created).Append("Upgrade Configuration was changed."), upgradeConfiguration);
            getTransaction(false).Update(upgradeConfiguration);
        }
    }
}
