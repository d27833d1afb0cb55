/*
 * Reads web portal settings from a key-value store, splitting listen prefixes on commas and
 * parsing the flags and request size from their stored text.
 */
using Octopus.Configuration;

namespace Octopus.Core.WebPortal
{
    public class NodeWebPortalConfigurationStore : INodeWebPortalConfigurationStore
    {
        public const string ListenPrefixesSettingName = "Octopus.WebPortal.ListenPrefixes";
        public const string ForceSslSettingName = "Octopus.WebPortal.ForceSsl";
        public const string MaxRequestBodySizeInBytesSettingName = "Octopus.WebPortal.MaxRequestBodySizeInBytes";
        public const string RequestLoggingEnabledSettingName = "Octopus.WebPortal.RequestLoggingEnabled";
        readonly IKeyValueStore settings;

        public NodeWebPortalConfigurationStore(IKeyValueStore settings)
        {
            this.settings = settings;
        }

        public string[] GetListenPrefixes()
        {
            // A missing setting gives an empty array, and empty entries from doubled or trailing
            // commas are dropped.
            return settings.Get(ListenPrefixesSettingName, string.Empty).Split(new[] {','}, System.StringSplitOptions.RemoveEmptyEntries);
        }

        public bool GetForceSSL()
        {
            // bool.Parse accepts only "true" or "false" in any case, surrounded by whitespace or
            // not, and throws FormatException on anything else; an unset value reads as false.
            return bool.Parse(settings.Get(ForceSslSettingName, "false"));
        }

        public long? GetMaxRequestBodySizeInBytes()
        {
            var value = settings.Get(MaxRequestBodySizeInBytesSettingName, ProtectionLevel.None);
            // An unset value returns null, meaning no configured limit here; stored text that is
            // not a whole number makes long.Parse throw.
            return value == null ? null : long.Parse(value);
        }

        public bool GetRequestLoggingEnabled()
        {
            return bool.Parse(settings.Get(RequestLoggingEnabledSettingName, "false"));
        }
    }
}
