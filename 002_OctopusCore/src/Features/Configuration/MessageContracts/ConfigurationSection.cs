/*
 * Defines a configuration section resource with a name and description, its string-based
 * identifier type, and a helper that wraps a string as that identifier.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features;
using Octopus.TinyTypes;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Configuration.MessageContracts
{
    public class ConfigurationSection : Resource<ConfigurationSectionId>
    {
        public ConfigurationSection(string name, string description)
        {
            Name = name;
            Description = description;
        }

        protected ConfigurationSection()
        {
        }

        [Required]
        public string Name { get; set; }

        /// <summary>
        /// AllowEmptyStrings lets an empty description pass while null still fails.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        public string Description { get; set; }
    }

    public class ConfigurationSectionId : CaseInsensitiveStringTinyType
    {

        public ConfigurationSectionId(string value) : base(value)
        {
        }
    }

    public static class ConfigurationSectionIdExtensionMethods
    {
        /// <summary>
        /// Wraps the string as given; no trimming or checking happens here.
        /// </summary>
        public static ConfigurationSectionId ToConfigurationSectionId(this string id)
        {
            return new ConfigurationSectionId(id);
        }
    }
}
