/*
 * One provider's portal summary: its configuration set name and its shown values.
 */
using System.Collections.Generic;

namespace Octopus.Core.Features.Configuration.Server.MessageContracts
{
    public class ServerConfigurationSettingsResource
    {
        public string ConfigurationSet { get; set; }
        public List<ServerConfigurationValueResource> ConfigurationValues { get; set; }
    }
}
