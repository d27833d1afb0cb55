/*
 * A configuration section entry: its Id, inherited from Resource, plus a display name and
 * description; section lists are sorted by Name.
 */
using Octopus.Data.Resources;

namespace CalvaDor.Web.Api.Actions.Configuration
{
    public class ConfigurationSectionMetadata : Resource
    {
        public ConfigurationSectionMetadata(string id, string name, string description)
        {
            Id = id;
            Name = name;
            Description = description;
        }

        public string Name { get; set; }

        public string Description { get; set; }
    }
}
