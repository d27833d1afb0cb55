using CalvaDor.MessageContracts.Features.Observability;
using CalvaDor.MessageContracts.Grpc;
using Octopus.TinyTypes;

namespace Octopus.Core.Grpc.Stream;

/// <summary>
///     Identifies a stream between two parties.
/// </summary>
public class StreamConnectionId : CaseInsensitiveStringTinyType
{
    /// <summary>
    /// Private, so IDs come only from the factories below, making their string form consistent.
    /// </summary>
    private StreamConnectionId(string value) : base(value)
    {
    }

    // External id of the Kubernetes Monitor instance performing the observation. There is one Kubernetes Monitor id per K8s agent installation.
    public static StreamConnectionId FromKubernetesMonitorInstallationId(
        KubernetesMonitorInstallationId kubernetesMonitorInstallationId
    ) => new(kubernetesMonitorInstallationId.Value.ToString());

    // External id of the instance of Tentacle Server performing the observation. There is one Tentacle id per Tentacle Server or (Worker) Tentacle installation.
    public static StreamConnectionId FromGrpcClientId(
        GrpcClientId grpcClientId
    ) => new(grpcClientId.Value.ToString());
}
