/*
 * Exposes two upgrade-check flags backed by the singleton UpgradeConfiguration row in the
 * relational store. Every property access opens its own read-committed transaction. A read loads
 * the row. A write loads, changes, updates and commits it, so setting one flag keeps the other's
 * stored value.
 */
using System;
using Octopus.Core.Model.Configuration.Upgrade;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Configuration.UpgradeCheck
{
    public class UpgradeCheckConfiguration : IUpgradeCheckConfiguration
    {
        readonly IRawRelationalStore store;

        public UpgradeCheckConfiguration(IRawRelationalStore store)
        {
            this.store = store;
        }

        public bool AllowCheckingForUpgrades
        {
            get => GetConfiguration().AllowChecking;
            set => UpdateValueInDatabase(configuration => configuration.ChangeAllowChecking(value));
        }

        public bool IncludeUsageStatisticsWhenCheckingForUpgrades
        {
            get => GetConfiguration().IncludeStatistics;
            set => UpdateValueInDatabase(configuration => configuration.ChangeIncludeStatistics(value));
        }

        private UpgradeConfiguration GetConfiguration()
        {
            // The transaction is only used for the load and is disposed without a commit.
            using var transaction = store.BeginTransaction($"{nameof(UpgradeCheckConfiguration)}.{nameof(GetConfiguration)}", System.Data.IsolationLevel.ReadCommitted);
            
            return transaction.Load<UpgradeConfiguration>(UpgradeConfiguration.SingletonId);
        }

        /// <summary>
        /// The load, the in-memory change and the update share one transaction. Because the row is
        /// reloaded on each write, a setter never overwrites the other flag with a stale value.
        /// </summary>
        private void UpdateValueInDatabase(Action<UpgradeConfiguration> updateValueInMemory)
        {
            using var transaction = store.BeginTransaction($"{nameof(UpgradeCheckConfiguration)}.{nameof(UpdateValueInDatabase)}", System.Data.IsolationLevel.ReadCommitted);
            
            var configuration = transaction.Load<UpgradeConfiguration>(UpgradeConfiguration.SingletonId);
            updateValueInMemory.Invoke(configuration);
            transaction.Update(configuration);
            transaction.Commit();
        }
    }
}
