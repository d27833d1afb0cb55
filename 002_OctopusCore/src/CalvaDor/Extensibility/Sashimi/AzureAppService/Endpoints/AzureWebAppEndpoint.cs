// Endpoint class of the Azure web app deployment target, written from this program's calls (EndpointConverter, the deployment target validator, the V2 pipeline's supported types).
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace CalvaDor.Extensibility.Sashimi.AzureAppService.Endpoints;

public class AzureWebAppEndpoint : Endpoint
{
    public static readonly DeploymentTargetType AzureWebAppDeploymentTargetType = DeploymentTargetType.AzureWebApp;

    public AzureWebAppEndpoint()
    {
    }

    AzureWebAppEndpoint(AzureWebAppEndpoint source) : base(source)
    {
        foreach (var (key, value) in source.StoredProperties)
            StoredProperties[key] = value.DeepClone();
    }

    /// <summary>
    /// The stored settings of the target, kept as they were read so that saving the endpoint again writes them back.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> StoredProperties { get; } = new Dictionary<string, JToken>();

    public override DeploymentTargetType DeploymentTargetType => AzureWebAppDeploymentTargetType;

    public override string Description => "(Azure web app)";

    public override Endpoint DeepClone() => new AzureWebAppEndpoint(this);
}
