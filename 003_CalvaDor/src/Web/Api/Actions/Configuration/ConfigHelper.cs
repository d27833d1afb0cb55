/*
 * Builds the configuration section entries, giving each one Self, Values and Metadata links
 * resolved from the configuration routes with the section's Id as the controller value, and
 * returns them sorted by name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Web.Routes.Api;
using ConfigurationRoutes = CalvaDor.Web.Routes.Api.ConfigurationRoutes;

namespace CalvaDor.Web.Api.Actions.Configuration
{
    public class ConfigHelper
    {
        IEnumerable<ConfigurationSectionMetadata> Tiles { get; }

        public ConfigHelper(IEnumerable<IHasConfigurationSettingsResource> configurations, ConfigurationRoutes configurationRoutes)
        {
            // The Select is deferred, so the entries and their URLs are rebuilt every time Tiles
            // is enumerated; each GetConfigs call yields new objects, and a caller that keeps the
            // returned list holds one snapshot.
            Tiles = configurations.Select(c => new ConfigurationSectionMetadata(c.Id, c.ConfigurationSetName, c.Description)
            {
                Links =
                {
                    {"Self", Octopus.Core.Util.UrlTemplate.Resolve(configurationRoutes.Get, new {controller = c.Id})},
                    {"Values", Octopus.Core.Util.UrlTemplate.Resolve(configurationRoutes.Values, new {controller = c.Id})},
                    {"Metadata", Octopus.Core.Util.UrlTemplate.Resolve(configurationRoutes.Metadata, new {controller = c.Id})}
                }
            });
        }

        public List<ConfigurationSectionMetadata> GetConfigs()
        {
            // OrderBy is stable, so sections with equal names keep the order in which the
            // configurations were supplied.
            return Tiles.OrderBy(x => x.Name).ToList();
        }
    }
}
