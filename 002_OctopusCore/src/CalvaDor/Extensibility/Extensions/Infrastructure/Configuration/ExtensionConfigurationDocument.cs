using Octopus.Data.Model.Configuration;

namespace CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

/// <summary>
/// Base of the settings documents that extensions keep, all in one table under their fixed ids:
/// whether the extension is turned on, and its name and author.
/// </summary>
public abstract class ExtensionConfigurationDocument : ConfigurationDocument
{
    protected ExtensionConfigurationDocument(string id) : base(id)
    {
    }

    public bool IsEnabled { get; set; }

    public string? Name { get; set; }

    public string? ExtensionAuthor { get; set; }
}
