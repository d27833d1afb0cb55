namespace CalvaDor.Extensibility.HostServices.AI;

/// <summary>
/// Where the AI proxy is: the URL clients are sent to, and the name of a deployment to call
/// directly (null when the proxy must be registered with first).
/// </summary>
public interface IAIProxyConfiguration
{
    string GetProxyUrl();

    string? GetDirectDeploymentName();
}
