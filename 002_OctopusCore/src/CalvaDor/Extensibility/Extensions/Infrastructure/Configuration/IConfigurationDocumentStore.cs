using Octopus.Data.Model.Configuration;

namespace CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

/// <summary>
/// A store of one settings document, kept under the fixed <see cref="Id"/>; the document is read
/// and written as a plain object, whatever its type.
/// </summary>
public interface IConfigurationDocumentStore
{
    string Id { get; }

    /// <summary>
    /// The stored document, or null when none has been stored yet.
    /// </summary>
    object? GetConfiguration();

    Task<object?> GetConfigurationAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Stores <paramref name="config"/> in place of the document held, or as the first one.
    /// </summary>
    Task SetConfiguration(object config, CancellationToken cancellationToken);
}

/// <summary>
/// A store of one settings document of type <typeparamref name="TDocument"/>.
/// </summary>
public interface IConfigurationDocumentStore<TDocument> : IConfigurationDocumentStore
    where TDocument : class, IConfigurationDocument
{
    new TDocument? GetConfiguration();

    new Task<TDocument?> GetConfigurationAsync(CancellationToken cancellationToken);
}
