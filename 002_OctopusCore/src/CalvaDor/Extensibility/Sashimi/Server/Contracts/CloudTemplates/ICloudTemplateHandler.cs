namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.CloudTemplates;

/// <summary>
/// Parses the templates of one cloud provider's format: the type metadata and the current values,
/// both from the same decoded text.
/// </summary>
public interface ICloudTemplateHandler
{
    bool CanHandleTemplate(string providerId, string template);
    CalvaDor.Extensibility.Metadata.Metadata ParseTypes(string template);
    object ParseModel(string template);
}
