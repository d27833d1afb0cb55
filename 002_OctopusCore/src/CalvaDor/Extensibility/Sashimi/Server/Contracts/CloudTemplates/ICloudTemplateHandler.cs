namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.CloudTemplates;

/// <summary>
/// Reads one provider's template language (such as a cloud formation or resource manager
/// template): whether it can read a template, the parameters' types and the parameters' values.
/// </summary>
public interface ICloudTemplateHandler
{
    bool CanHandleTemplate(string providerId, string template);

    Metadata.Metadata ParseTypes(string template);

    object ParseModel(string template);
}
