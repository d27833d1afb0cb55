namespace CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

/// <summary>
/// The store of an extension's settings document, which also says whether the extension is on.
/// </summary>
public interface IExtensionConfigurationStore : IConfigurationDocumentStore
{
    bool GetIsEnabled();

    Task<bool> GetIsEnabledAsync(CancellationToken cancellationToken);

    void SetIsEnabled(bool isEnabled);
}

public interface IExtensionConfigurationStore<TConfiguration> : IExtensionConfigurationStore, IConfigurationDocumentStore<TConfiguration>
    where TConfiguration : ExtensionConfigurationDocument
{
}
