// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Data.Model.Configuration;

/// <summary>A singleton settings document, stored under a fixed id.</summary>
public interface IConfigurationDocument : IId, ICanBePersisted
{
}

/// <summary>
/// Base of the settings documents: each kind is stored once, under the fixed id its constructor
/// passes, which also tells the kinds apart in their shared table.
/// </summary>
public abstract class ConfigurationDocument : IConfigurationDocument
{
    protected ConfigurationDocument(string id)
    {
        Id = id;
    }

    public string Id { get; }
}
