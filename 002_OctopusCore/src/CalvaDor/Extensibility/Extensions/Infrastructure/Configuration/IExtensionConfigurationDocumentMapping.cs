namespace CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

/// <summary>
/// Marks the mapping of an extension's settings document <typeparamref name="TDocument"/> whose
/// Json column holds a <typeparamref name="TDbDocument"/>. An implementing class carries a public
/// static Id: the fixed id of the document it maps.
/// </summary>
public interface IExtensionConfigurationDocumentMapping<TDocument, TDbDocument>
    where TDocument : ExtensionConfigurationDocument
    where TDbDocument : class
{
}
