/*
 * Runs when the database initializes and moves the two upgrade-check flags from the node's
 * key-value settings into the singleton UpgradeConfiguration row. Execute migrates the values when
 * at least one key is present. PostExecute removes both keys and saves the settings, so a later
 * run finds nothing to migrate and leaves the row alone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Configuration;
using Octopus.Core.Model.Configuration.Upgrade;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Serialization;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Extensions.Infrastructure;
using Serilog;

namespace Octopus.Core.Configuration
{
    public class UpgradeConfigurationDatabaseInitializer : ExecuteWhenDatabaseInitializes
    {
        private readonly ILogger logger;
        private readonly IWritableKeyValueStore settings;
        /// <summary>
        /// Lazy, so the relational store is only created when Execute runs.
        /// </summary>
        private readonly Lazy<IRawRelationalStore> storeFactory;

        public UpgradeConfigurationDatabaseInitializer(ILogger logger,
            IWritableKeyValueStore settings,
            Lazy<IRawRelationalStore> storeFactory)
        {
            this.logger = logger;
            this.settings = settings;
            this.storeFactory = storeFactory;
        }

        public override async Task Execute(CancellationToken cancellationToken)
        {
            await MigrateNodeFieldsToDatabase(storeFactory.Value, cancellationToken);
        }

        private async Task MigrateNodeFieldsToDatabase(IRawRelationalStore store, CancellationToken cancellationToken)
        {
            using var transaction = await store.BeginTransactionAsync($"{nameof(UpgradeConfigurationDatabaseInitializer)}.{nameof(MigrateNodeFieldsToDatabase)}", cancellationToken, IsolationLevel.ReadCommitted);
            
            // The row is loaded before the settings are checked, so a transaction is opened even
            // when there is nothing to migrate.
            var upgradeConfiguration = await transaction.LoadAsync<UpgradeConfiguration>(UpgradeConfiguration.SingletonId, cancellationToken);
            
            // With neither key present it returns without committing, leaving the database values
            // as they are.
            if (settings.Get<string>("Octopus.Upgrades.AllowChecking", null) == null && settings.Get<string>("Octopus.Upgrades.IncludeStatistics", null) == null)
                return;

            // When only one key exists, the missing one defaults to true. For example, a lone
            // IncludeStatistics of false stores AllowChecking true and IncludeStatistics false.
            upgradeConfiguration.ChangeAllowChecking(settings.Get<bool>("Octopus.Upgrades.AllowChecking", true));
            upgradeConfiguration.ChangeIncludeStatistics(settings.Get<bool>("Octopus.Upgrades.IncludeStatistics", true));
            
            transaction.Update(upgradeConfiguration);
            
            await transaction.CommitAsync(cancellationToken);
            
            logger.Information(
                "Migrated upgrade check configuration to database: AllowChecking: {AllowChecking}; IncludeStatistics: {IncludeStatistics}", upgradeConfiguration.AllowChecking, upgradeConfiguration.IncludeStatistics);
        }

        public override void PostExecute()
        {
            string[] settingsToClear = new string[] { 
                "Octopus.Upgrades.AllowChecking",
                "Octopus.Upgrades.IncludeStatistics" 
            }; 
            
            // Skips Remove and Save when both keys are null or empty, avoiding a needless write of
            // the settings.
            if (settingsToClear.All(settingName => settings.Get<string>(settingName, null).IsNullOrEmpty()))
                return;
            
            settingsToClear.ForEach(s =>
            {
                settings.Remove(s);
            });

            settings.Save();
        }
    }
}
