/*
 * Exposes one setting as a read-write property backed by the key-value store under the fixed key
 * Octopus.Azure.PowerShellModule. Each get and set goes straight to the store, with no caching.
 */
using Octopus.Configuration;

namespace Octopus.Core.Configuration
{
    public class AzurePowerShellModuleConfiguration : IAzurePowerShellModuleConfiguration
    {
        readonly IKeyValueStore settings;
        const string Key = "Octopus.Azure.PowerShellModule";

        public AzurePowerShellModuleConfiguration(IKeyValueStore settings)
        {
            this.settings = settings;
        }

        public string AzurePowerShellModule
        {
            get { return settings.Get<string>(Key); }
            set { settings.Set(Key, value); }
        }
    }
}
