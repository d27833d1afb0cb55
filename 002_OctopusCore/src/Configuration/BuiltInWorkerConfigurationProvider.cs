/*
 * Extends the read-only built-in worker configuration with setters for the account keys and
 * publishes it as a hidden configuration set. GetConfigurationValues combines the feature flag
 * loaded from the relational store with the account description. GetResource, ModifyFromResource
 * and MetadataResourceType all throw, so this set can be seen only as summary values.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Configuration;
using Octopus.Core.Features;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Features;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Configuration
{
    internal class BuiltInWorkerConfigurationProvider : BuiltInWorkerConfiguration, IWritableBuiltInWorkerConfiguration, IHiddenConfigurationSettings, IConfigurationSettingsProvider
    {
        /// <summary>
        /// This is the same store object the base class reads from, kept here as its writable
        /// interface for the setters.
        /// </summary>
        readonly IWritableKeyValueStore settings;
        private readonly IRawRelationalStore relationalStore;

        public BuiltInWorkerConfigurationProvider(IWritableKeyValueStore settings, IRawRelationalStore relationalStore) : base(settings)
        {
            this.settings = settings;
            this.relationalStore = relationalStore;
        }

        public string ConfigurationSetName => "Built-In Worker";

        public string Id => "UNSUPPORTED";

        public bool IsHidden => true;

        public string Description => "Built-In Worker settings";

        /// <summary>
        /// Throws on every access of the property, not only when it is reached through the API.
        /// </summary>
        public Type MetadataResourceType => throw new EntityNotFoundException("BuiltIn Worker configuration cannot be read via the API.");

        public bool SetCustomAccountUserName(string username) => settings.Set(UsernameKey, username, ProtectionLevel.None);

        public bool SetCustomAccountPassword(string password) => settings.Set(PasswordKey, password, ProtectionLevel.MachineKey);

        public bool SetCustomAccountDomain(string domain) => settings.Set(DomainKey, domain, ProtectionLevel.None);

        /// <summary>
        /// Sets all three keys to null, and each Set result is discarded. The password is cleared
        /// with the same machine-key protection used to write it.
        /// </summary>
        public void Clear()
        {
            SetCustomAccountUserName(null);
            SetCustomAccountPassword(null);
            SetCustomAccountDomain(null);
        }

        public async ValueTask<List<IConfigurationValue>> GetConfigurationValues(CancellationToken cancellationToken)
        {
            var result = new List<IConfigurationValue>();

            // The transaction name uses the base class name, giving
            // "BuiltInWorkerConfiguration.GetConfigurationValues". The using declaration disposes
            // the transaction when the method returns.
            using var transaction = await relationalStore.BeginTransactionAsync(nameof(BuiltInWorkerConfiguration) + "." + nameof(GetConfigurationValues), cancellationToken);

            var features = await transaction.LoadRequiredAsync<FeaturesConfiguration>(FeaturesConfiguration.SingletonId, cancellationToken);

            result.Add(new ConfigurationValue<bool>("Octopus.BuiltInWorker.Enabled", features.IsBuiltInWorkerEnabled, showInPortalSummary: true, description: "Enabled"));

            // A disabled worker yields one value, and an enabled worker yields two, adding the
            // run-as description.
            if (features.IsBuiltInWorkerEnabled)
            {
                // Matches GetBuiltInWorkerUserDescription except that the default-account text is
                // capitalised here.
                var value = IsUsingDefaultAccount ? "The CalvaDor" : GetFormattedUsername();
                result.Add(new ConfigurationValue<string>("Octopus.BuiltInWorker.ConfigurationDescription", value, showInPortalSummary: true, description: "Runs as"));
            }

            return result;
        }

        public object GetResource() => throw new EntityNotFoundException("BuiltIn Worker configuration cannot be read via the API.");

        /// <summary>
        /// The throw happens while the method is called, so callers get a synchronous exception
        /// rather than a faulted Task.
        /// </summary>
        public Task ModifyFromResource(object config, CancellationToken cancellationToken) => throw new DomainException("BuiltIn Worker configuration cannot be modified via the API.");
    }
}
