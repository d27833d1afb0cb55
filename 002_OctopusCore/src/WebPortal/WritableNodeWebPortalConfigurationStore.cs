/*
 * Adds setters to the read-only web portal store, writing the same setting keys the base class
 * reads.
 */
using Octopus.Configuration;

namespace Octopus.Core.WebPortal
{
    public class WritableNodeWebPortalConfigurationStore : NodeWebPortalConfigurationStore, IWritableNodeWebPortalConfigurationStore
    {
        /// <summary>
        /// A separate writable reference is kept because the base class holds the store only as
        /// IKeyValueStore.
        /// </summary>
        readonly IWritableKeyValueStore settings;

        public WritableNodeWebPortalConfigurationStore(IWritableKeyValueStore settings)
            : base(settings)
        {
            this.settings = settings;
        }

        public void SetListenPrefixes(string[] listenPrefixes)
        {
            // Joining with commas is the inverse of GetListenPrefixes, so a prefix that contains a
            // comma would be read back as two prefixes.
            settings.Set(ListenPrefixesSettingName, string.Join(",", listenPrefixes), ProtectionLevel.None);
        }

        public void SetForceSSL(bool forceSSL)
        {
            settings.Set(ForceSslSettingName, forceSSL);
        }

        public void SetRequestLoggingEnabled(bool requestLoggingEnabled)
        {
            settings.Set(RequestLoggingEnabledSettingName, requestLoggingEnabled);
        }

        public void SetMaxRequestBodySizeInBytes(long? maxRequestBodySizeInBytes)
        {
            settings.Set(MaxRequestBodySizeInBytesSettingName, maxRequestBodySizeInBytes, ProtectionLevel.None);
        }
    }
}
