using System;
using CalvaDor.Extensibility.HostServices.AI;

namespace CalvaDor.AI;

/// <summary>
/// Where the AI proxy is, read once from the environment as OCTOPUS__AIProxy__Url and
/// OCTOPUS__AIProxy__DirectDeploymentName (the OCTOPUS__Scope__Name form the server's other
/// environment settings use). A blank value counts as not set.
/// </summary>
public class AIProxyConfiguration : IAIProxyConfiguration
{
    const string ProxyUrlVariable = "OCTOPUS__AIProxy__Url";
    const string DirectDeploymentNameVariable = "OCTOPUS__AIProxy__DirectDeploymentName";

    readonly string? proxyUrl = ReadVariable(ProxyUrlVariable);
    readonly string? directDeploymentName = ReadVariable(DirectDeploymentNameVariable);

    public string GetProxyUrl()
        => proxyUrl ?? throw new InvalidOperationException($"The AI proxy URL has not been configured. Set the environment variable {ProxyUrlVariable}.");

    public string? GetDirectDeploymentName() => directDeploymentName;

    static string? ReadVariable(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
