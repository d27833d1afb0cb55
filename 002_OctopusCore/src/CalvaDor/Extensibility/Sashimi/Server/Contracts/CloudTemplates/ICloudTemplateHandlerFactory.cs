namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.CloudTemplates;

/// <summary>
/// Picks the handler that accepts a provider's template; null when none does.
/// </summary>
public interface ICloudTemplateHandlerFactory
{
    ICloudTemplateHandler? GetHandler(string providerId, string template);
}
