// Endpoint class of the Amazon ECS cluster deployment target, written from this program's calls (EndpointConverter); it derives from this part's Endpoint, so it stands here and not in stubs/Octopus.Aws.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Aws.ECS.Endpoints;

public class AwsEcsClusterEndpoint : Endpoint
{
    public static readonly DeploymentTargetType AwsEc2ClusterDeploymentTargetType = new("AwsEcsCluster", "Amazon ECS Cluster");

    public AwsEcsClusterEndpoint()
    {
    }

    AwsEcsClusterEndpoint(AwsEcsClusterEndpoint source) : base(source)
    {
        foreach (var (key, value) in source.StoredProperties)
            StoredProperties[key] = value.DeepClone();
    }

    /// <summary>
    /// The stored settings of the target, kept as they were read so that saving the endpoint again writes them back.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> StoredProperties { get; } = new Dictionary<string, JToken>();

    public override DeploymentTargetType DeploymentTargetType => AwsEc2ClusterDeploymentTargetType;

    public override string Description => "(Amazon ECS cluster)";

    public override Endpoint DeepClone() => new AwsEcsClusterEndpoint(this);
}
