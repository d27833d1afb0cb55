// The Kubernetes cluster target on the current Endpoint base, written from this program's calls (EndpointConverter); the older KubernetesEndpoint.cs (another Endpoint shape) stays out of the build.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Kubernetes;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines.Endpoints;

public class KubernetesEndpoint : Endpoint
{
    public static readonly DeploymentTargetType KubernetesDeploymentTargetType = KubernetesConstants.KubernetesDeploymentTargetType;

    public KubernetesEndpoint()
    {
    }

    KubernetesEndpoint(KubernetesEndpoint source) : base(source)
    {
        foreach (var (key, value) in source.StoredProperties)
            StoredProperties[key] = value.DeepClone();
    }

    /// <summary>
    /// The stored settings of the target, kept as they were read so that saving the endpoint again writes them back.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> StoredProperties { get; } = new Dictionary<string, JToken>();

    public override DeploymentTargetType DeploymentTargetType => KubernetesDeploymentTargetType;

    public override string Description => "(Kubernetes cluster)";

    public override Endpoint DeepClone() => new KubernetesEndpoint(this);
}
