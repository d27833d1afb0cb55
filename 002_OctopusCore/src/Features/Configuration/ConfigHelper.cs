/*
 * Builds configuration-section summaries for a set of settings providers. Each summary carries an
 * id derived from the provider id, plus Self, Values and Metadata links resolved from the system
 * configuration routes. The constructor maps providers through the static GetMetadata, and the
 * parameterless GetMetadata enumerates that projection sorted by name.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Configuration.MessageContracts;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Features.Configuration;

public class ConfigHelper
{
    public ConfigHelper(IEnumerable<IConfigurationSettingsProvider> configProviders)
    {
        // Select is deferred, so the providers are mapped on each enumeration of Metadata rather
        // than here in the constructor.
        Metadata = configProviders.Select(GetMetadata);
    }

    IEnumerable<ConfigurationSection> Metadata { get; }

    public static ConfigurationSection GetMetadata(IConfigurationSettingsProvider configProvider)
    {
        var links = Route.Api.ForSystem().Configuration;
        // The same derived id is used as the section Id and as the Id token in all three link
        // templates.
        var configurationSectionId = configProvider.Id.ToConfigurationSectionId();
        return new ConfigurationSection(configProvider.ConfigurationSetName, configProvider.Description)
        {
            Id = configurationSectionId,
            Links =
            {
                {
                    "Self",
                    UrlTemplate.Resolve(links.Get, new
                    {
                        Id = configurationSectionId // Explicit naming to avoid lower-case route tokens
                    })
                },
                { "Values", UrlTemplate.Resolve(links.Values, new { Id = configurationSectionId }) },
                { "Metadata", UrlTemplate.Resolve(links.Metadata, new { Id = configurationSectionId }) }
            }
        };
    }

    public List<ConfigurationSection> GetMetadata()
    {
        // Sections are sorted by Name using the default string comparer, then copied into a new
        // list for each call.
        return Metadata
            .OrderBy(x => x.Name)
            .ToList();
    }
}
