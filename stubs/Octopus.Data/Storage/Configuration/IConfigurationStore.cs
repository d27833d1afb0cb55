// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
using Octopus.Data.Model.Configuration;

namespace Octopus.Data.Storage.Configuration;

/// <summary>Reads and writes the singleton settings documents.</summary>
public interface IConfigurationStore
{
    TDocument? Get<TDocument>(string id) where TDocument : class, IConfigurationDocument;
    Task<TDocument?> GetAsync<TDocument>(string id, CancellationToken cancellationToken) where TDocument : class, IConfigurationDocument;
    void Create<TDocument>(TDocument document) where TDocument : class, IConfigurationDocument;
    Task CreateAsync<TDocument>(TDocument document, CancellationToken cancellationToken) where TDocument : class, IConfigurationDocument;
    void Update<TDocument>(TDocument document) where TDocument : class, IConfigurationDocument;
    Task UpdateAsync<TDocument>(TDocument document, CancellationToken cancellationToken) where TDocument : class, IConfigurationDocument;
    void Delete<TDocument>(TDocument document) where TDocument : class, IConfigurationDocument;
    Task DeleteAsync<TDocument>(TDocument document, CancellationToken cancellationToken) where TDocument : class, IConfigurationDocument;
}
