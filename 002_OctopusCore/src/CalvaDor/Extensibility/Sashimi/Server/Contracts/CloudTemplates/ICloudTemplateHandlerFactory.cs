namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.CloudTemplates;

/// <summary>
/// Finds the handler that can read a provider's template; null when none can.
/// </summary>
public interface ICloudTemplateHandlerFactory
{
    ICloudTemplateHandler? GetHandler(string providerId, string template);
}
