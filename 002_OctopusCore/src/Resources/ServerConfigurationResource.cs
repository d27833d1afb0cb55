/*
 * Defines three data shapes for server configuration: a resource carrying the server URI, a named
 * configuration set with its list of values, and the key, value and description of each entry.
 */
using Octopus.Data.Resources;
using Octopus.Data.Resources.Attributes;

namespace Octopus.Core.Resources
{
    public class ServerConfigurationResource : Resource
    {
        [Writeable]
        [Trim]
        public string ServerUri { get; set; }
    }


    public class ServerConfigurationSettingsResource
    {
        public string ConfigurationSet { get; set; }
        public System.Collections.Generic.List<ServerConfigurationValueResource> ConfigurationValues { get; set; }
    }

    public class ServerConfigurationValueResource
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string Description { get; set; }
    }
}
