/*
 * Reads the dynamic worker pool configuration through the shared configuration store, keyed by the
 * SingletonId constant that the document also uses. The host and API key getters throw
 * DomainException when their stored value is null, which is the state after SetDisabled.
 * IsPoolTemplatesEnabled comes from the feature toggle, not from the stored document.
 */
using Octopus.Core.Model.Exceptions;
using Octopus.Data.Model;
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.DynamicWorkerPool
{
    public class DynamicWorkerPoolConfigurationStore : ConfigurationDocumentStore<DynamicWorkerPoolConfiguration>, IDynamicWorkerPoolConfigurationStore
    {
        public static string SingletonId = "dynamicworkerpool";
        readonly DynamicWorkersPoolTemplatesEnabledFeatureToggle poolTemplatesEnabledFeatureToggle;

        public DynamicWorkerPoolConfigurationStore(IConfigurationStore configurationStore, DynamicWorkersPoolTemplatesEnabledFeatureToggle poolTemplatesEnabledFeatureToggle) : base(configurationStore)
        {
            this.poolTemplatesEnabledFeatureToggle = poolTemplatesEnabledFeatureToggle;
        }

        public override string Id => SingletonId;

        /// <summary>
        /// Returns false when the property cannot be read and also when the document itself reports
        /// disabled.
        /// </summary>
        public bool IsEnabled =>
            TryGetProperty(p => p.IsEnabled, out var isEnabled) && isEnabled;

        public bool IsPoolTemplatesEnabled
        {
            get => poolTemplatesEnabledFeatureToggle.IsEnabled;
        }

        public string GetLeaserHost()
        {
            // A null host means the pools were never enabled or were disabled. The caller gets a
            // domain error instead of a null.
            return GetProperty(p => p.LeaserHost) ?? throw new DomainException("Dynamic worker pools are not enabled");
        }

        public SensitiveString GetApiKey()
        {
            return GetProperty(p => p.LeaserApiKey) ?? throw new DomainException("Dynamic worker pools are not enabled");
        }

        /// <summary>
        /// Unlike the host and key getters, this one does not throw. The caller handles a null
        /// result.
        /// </summary>
        public DynamicWorkerPoolTemplate[]? GetPoolTemplates()
        {
            return GetProperty(p => p.PoolTemplates);
        }
    }
}
