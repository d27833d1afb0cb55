namespace CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

/// <summary>
/// Names a settings document type that needs a document mapping of its own.
/// </summary>
public interface IConfigurationDocumentMapper
{
    Type GetTypeToMap();
}
