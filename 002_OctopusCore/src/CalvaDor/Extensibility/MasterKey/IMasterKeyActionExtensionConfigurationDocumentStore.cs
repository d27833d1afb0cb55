using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace CalvaDor.Extensibility.MasterKey;

/// <summary>
/// Reads and writes extensions' settings documents inside the transactions of a master key run.
/// </summary>
public interface IMasterKeyActionExtensionConfigurationDocumentStore
{
    Task<T?> GetOrNull<T>(string id, CancellationToken cancellationToken) where T : ExtensionConfigurationDocument;

    Task Update<T>(T obj, CancellationToken cancellationToken) where T : ExtensionConfigurationDocument;
}
