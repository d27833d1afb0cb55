/*
 * Reads and updates the singleton upgrade configuration directly through the relational store.
 * Each update also records a Modified event in the same transaction, so the change and its audit
 * event commit together or not at all.
 */
using System.Data;
using System.Text.Json.Nodes;
using Octopus.Core.Model.Configuration.Upgrade;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Configuration
{
    class UpgradeConfigurationStore : ConfigurationDocumentStore<UpgradeConfiguration>, IUpgradeConfigurationStore
    {
        private readonly IRawRelationalStore relationalStore;
        private readonly IRawEventStore eventStore;

        public UpgradeConfigurationStore(IConfigurationStore configurationStore, IRawRelationalStore relationalStore, IRawEventStore eventStore)
            : base(configurationStore)
        {
            this.relationalStore = relationalStore;
            this.eventStore = eventStore;
        }

        public override string Id => UpgradeConfiguration.SingletonId;

        public UpgradeConfiguration Get()
        {
            using var transaction = relationalStore.BeginTransaction(nameof(UpgradeConfigurationStore), System.Data.IsolationLevel.ReadCommitted);
            
            // LoadRequired is used, so a missing row surfaces as a failure from the load rather
            // than a null result.
            return transaction.LoadRequired<UpgradeConfiguration>(UpgradeConfiguration.SingletonId);
        }

        public void Update(UpgradeConfiguration modifiedUpgradeConfiguration)
        {
            using var transaction = relationalStore.BeginTransaction(nameof(UpgradeConfigurationStore), System.Data.IsolationLevel.ReadCommitted);
            
            // The tracked row is loaded first so the caller's detached object is never attached.
            // Only its values are copied onto the loaded entity.
            var configuration = transaction.LoadRequired<UpgradeConfiguration>(UpgradeConfiguration.SingletonId);
            
            // Copy the property values of the updated principal to the item that's returned from our datasource
            transaction.DbContext.Entry(configuration).CurrentValues.SetValues(modifiedUpgradeConfiguration);
            
            // The event is built from the loaded entity, which already carries the new values, and
            // is stored on the same transaction before commit.
            eventStore.Store(transaction, Event.Build(EventCategory.Modified).Append("Upgrade Configuration was changed.")
                .ForModel(configuration));
            
            transaction.Update(configuration);
            transaction.Commit();
        }
    }
}
