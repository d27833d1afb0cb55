/*
 * Runs when the database initializes and moves legacy web portal settings into the
 * WebPortalConfiguration record and an AuthenticationConfiguration record. Execute resolves the
 * lazy raw store and does the whole migration inside one read-committed transaction, returning
 * early when the singleton record already has schema version "1.0". Legacy values come from the
 * JSON of the raw Configuration row with the same Id, or from the key-value store when that row is
 * missing. PostExecute then deletes the four legacy key-value entries if any of them is still
 * present.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Configuration;
using Octopus.Core.Authentication;
using Octopus.Core.Extensions;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Extensions.Infrastructure;
using Serilog;
using IRelationalStorageJsonSerializerSettings = Octopus.Core.RelationalStorage.IRelationalStorageJsonSerializerSettings;
using static Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions;

namespace Octopus.Core.WebPortal
{
    public class WebPortalConfigurationDatabaseInitializer : ExecuteWhenDatabaseInitializes
    {
        private readonly ILogger logger;
        /// <summary>
        /// Legacy key-value settings: read as the fallback source during migration and cleaned up
        /// in PostExecute.
        /// </summary>
        private readonly IWritableKeyValueStore settings;
        /// <summary>
        /// Lazy, so the raw store is only resolved when Execute runs.
        /// </summary>
        readonly Lazy<IRawRelationalStore> storeFactory;
        private readonly IRelationalStorageJsonSerializerSettings jsonSettings;

        public WebPortalConfigurationDatabaseInitializer(ILogger logger, IWritableKeyValueStore settings, Lazy<IRawRelationalStore> storeFactory, IRelationalStorageJsonSerializerSettings jsonSettings)
        {
            this.logger = logger;
            this.settings = settings;
            this.storeFactory = storeFactory;
            this.jsonSettings = jsonSettings;
        }

        public override async Task Execute(CancellationToken cancellationToken)
        {
            await MigrateWebPortalFieldsToAuthenticationConfig(storeFactory.Value, cancellationToken);
        }

        async Task MigrateWebPortalFieldsToAuthenticationConfig(
            IRawRelationalStore store,
            CancellationToken cancellationToken)
        {
            // Every read and write below shares this transaction, and nothing is committed until
            // CommitAsync at the end of the method.
            using var transaction = await store.BeginTransactionAsync(nameof(WebPortalConfigurationDatabaseInitializer), cancellationToken, IsolationLevel.ReadCommitted);
            // ReSharper disable once EntityFramework.ClientSideDbFunctionCall
            var newConfig = await transaction.Query<WebPortalConfiguration>()
                //no need for TenantFilter coz this is a global table/setting
                .Where(c => c.Id == WebPortalConfiguration.SingletonId)
                .FirstOrDefaultAsync(cancellationToken);

            // Version "1.0" marks a finished migration, so later runs return here before writing
            // anything.
            if (newConfig?.ConfigurationSchemaVersion == "1.0") return;

            // A missing record is inserted and saved right away so that the Update call near the
            // end has a row to modify.
            if (newConfig == null)
            {
                newConfig = new WebPortalConfiguration { ConfigurationSchemaVersion = "1.0" };
                await transaction.InsertAsync(newConfig, cancellationToken);
                await transaction.DbContext.SaveChangesAsync(cancellationToken);
            }
            else if (string.IsNullOrWhiteSpace(newConfig.ConfigurationSchemaVersion))
            {
                // A blank version is only set in memory here and is persisted by the Update call
                // after the security values are copied.
                newConfig.ConfigurationSchemaVersion = "1.0";
            }

            // Reads the raw Configuration row as a MigrationJson record, taking only its Json
            // column, so the legacy JSON can be deserialized into the migration shape below.
            var oldConfigJson = await transaction
                .DbContext
                .Database
                .SqlQuery<MigrationJson>($"SELECT * FROM Configuration WHERE Id = {WebPortalConfiguration.SingletonId}")
                .FirstOrDefaultAsync(cancellationToken);

            var serializerSettings = jsonSettings.GetOrCreate();
            
            // A missing row gives null, which selects the key-value fallback and is also passed on
            // to HandleAuthenticationConfiguration.
            var oldWebPortalConfig = oldConfigJson != null 
                ? JsonConvert.DeserializeObject<WebPortalConfigurationForMigration>(oldConfigJson.Json, serializerSettings)
                : null;

            // Only four values exist in the key-value store, so the HTTP Strict Transport Security
            // fields are not assigned in this branch, unlike the JSON branch.
            if (oldWebPortalConfig == null)
            {
                //fallback to IKeyValueStore if the record doesn't exist 
                newConfig.Security = new WebPortalSecurity
                {
                    CorsWhitelist = settings.Get<string>("Octopus.WebPortal.CorsWhitelist", string.Empty),
                    ContentSecurityPolicyEnabled = settings.Get<bool>("Octopus.WebPortal.ContentSecurityPolicyEnabled"),
                    ReferrerPolicy = settings.Get<string>("Octopus.WebPortal.ReferrerPolicy", string.Empty),
                    XOptions = new() { XFrameOptionAllowFrom = settings.Get<string>("Octopus.WebPortal.XFrameOptionAllowFrom", string.Empty) }
                };
            }
            else
            {
                // Properties absent from the old JSON keep the initializer defaults of
                // WebPortalConfigurationForMigration; for example, a missing ReferrerPolicy
                // arrives here as "no-referrer".
                newConfig.Security = new WebPortalSecurity
                {
                    CorsWhitelist = oldWebPortalConfig.CorsWhitelist,
                    ContentSecurityPolicyEnabled = oldWebPortalConfig.ContentSecurityPolicyEnabled,
                    ReferrerPolicy = oldWebPortalConfig.ReferrerPolicy,
                    HttpStrictTransportSecurityEnabled = oldWebPortalConfig.HttpStrictTransportSecurityEnabled,
                    HttpStrictTransportSecurityMaxAge = oldWebPortalConfig.HttpStrictTransportSecurityMaxAge,
                    XOptions = new XOptions { XFrameOptionAllowFrom = oldWebPortalConfig.XFrameOptionAllowFrom }
                };
            }

            // Runs inside the same transaction, so the authentication record and the updated web
            // portal record are committed together.
            await HandleAuthenticationConfiguration(transaction, oldWebPortalConfig, cancellationToken);
            transaction.Update(newConfig);
            await transaction.CommitAsync(cancellationToken);
            logger.Information("Migrated webportal configuration to new format");
        }
        
        /// <summary>
        /// The "not-set" default detects whether a key exists. If any of the four keys is found,
        /// all four are removed and saved once; if none is found, nothing is written.
        /// </summary>
        public override void PostExecute()
        {
            var configValuesToRemove = new[]
            {
                "Octopus.WebPortal.CorsWhitelist",
                "Octopus.WebPortal.ContentSecurityPolicyEnabled",
                "Octopus.WebPortal.ReferrerPolicy",
                "Octopus.WebPortal.XFrameOptionAllowFrom",
            };

            if (configValuesToRemove.Any(configValue => settings.Get<string>(configValue, "not-set") != "not-set"))
            {
                foreach (var config in configValuesToRemove)
                    settings.Remove(config);
                settings.Save();
            }
        }
        
        /// <summary>
        /// Maps the single Json column returned by the raw SQL query.
        /// </summary>
        record MigrationJson(string Json);

        async Task HandleAuthenticationConfiguration(IRawWriteQueryExecutor transaction, WebPortalConfigurationForMigration? oldWebPortalConfig, CancellationToken cancellationToken)
        {
            // An existing authentication record is left unchanged, and the success message is
            // still logged.
            var authConfig = await transaction.LoadAsync<AuthenticationConfiguration>(AuthenticationConfigurationStore.SingletonId, cancellationToken);
            if (authConfig is null)
            {
                authConfig = new AuthenticationConfiguration
                {
                    TrustedRedirectUrls = oldWebPortalConfig?.TrustedRedirectUrls?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>(),
                    AutoLoginEnabled = oldWebPortalConfig?.AutoLoginEnabled ?? false,
                    UserApiKeysEnabled = true
                };

                await transaction.InsertAsync(authConfig, cancellationToken);
            }
            
            logger.Information("Successfully moved authentication related configuration to its own record in the database");
        }
        
        /// <summary>
        /// Shape of the legacy Configuration row's JSON, with defaults that apply to properties the
        /// stored JSON omits.
        /// </summary>
        [Table("Configuration")]
        public class WebPortalConfigurationForMigration : IId
        {
            public WebPortalConfigurationForMigration()
            {
                Id = WebPortalConfiguration.SingletonId;
            }
            public string Id { get; private set; }
            public string? TrustedRedirectUrls { get; set; }
            public bool? AutoLoginEnabled { get; set; } //the property does have a default value but some configurations don't have this
            
            //Security Toggled Features
            public string? CorsWhitelist { get; set; }
            public bool ContentSecurityPolicyEnabled { get; set; } = true;
            public string? XFrameOptionAllowFrom { get; set; }
            public string ReferrerPolicy { get; set; } = "no-referrer";
            public bool HttpStrictTransportSecurityEnabled { get; set; }
            public long HttpStrictTransportSecurityMaxAge { get; set; } = 31556926;
        }
    }
}
