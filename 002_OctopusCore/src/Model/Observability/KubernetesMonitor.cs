using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Observability;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Grpc;

namespace Octopus.Core.Model.Observability;

/// <summary>
/// A Kubernetes monitor installed beside a Kubernetes agent: it belongs to one deployment target
/// (MachineId) in one space, and reaches the server as the gRPC client its installation id names.
/// </summary>
[Table(nameof(KubernetesMonitor))]
public class KubernetesMonitor : Aggregate, IId<KubernetesMonitorId>, IMayHaveSpace
{
    protected KubernetesMonitor()
    {
    }

    public KubernetesMonitorId Id { get; private set; } = null!;
    public SpaceId SpaceId { get; private set; } = null!;
    public KubernetesMonitorInstallationId InstallationId { get; private set; } = null!;
    public MachineId MachineId { get; private set; } = null!;

    /// <summary>
    /// The gRPC client the monitor connects as; monitors of one installation share it.
    /// </summary>
    public GrpcClientId GrpcClientId { get; private set; } = null!;
}
