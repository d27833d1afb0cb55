using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Observability;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Grpc;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Observability;

/// <summary>
/// Links a Kubernetes monitor installation, and the gRPC client it signs in as, to the deployment
/// target of the cluster it reports on. One installation can have several monitors, one per target,
/// all sharing its gRPC client.
/// </summary>
[Table(nameof(KubernetesMonitor))]
public class KubernetesMonitor : Aggregate, IId<KubernetesMonitorId>, IMayHaveSpace
{
    public KubernetesMonitor(KubernetesMonitorId id,
                             SpaceId spaceId,
                             KubernetesMonitorInstallationId installationId,
                             GrpcClientId grpcClientId,
                             MachineId machineId)
    {
        Id = id;
        SpaceId = spaceId;
        InstallationId = installationId;
        GrpcClientId = grpcClientId;
        MachineId = machineId;
    }

    public KubernetesMonitorId Id { get; private set; }
    public SpaceId SpaceId { get; private set; }
    public KubernetesMonitorInstallationId InstallationId { get; private set; }
    public GrpcClientId GrpcClientId { get; private set; }
    public MachineId MachineId { get; private set; }
}

public class KubernetesMonitorEntityTypeConfiguration : IEntityTypeConfiguration<KubernetesMonitor>
{
    public void Configure(EntityTypeBuilder<KubernetesMonitor> builder)
    {
        builder.HasKey(m => m.Id);
        // Monitors are looked up by their gRPC client and by their deployment target.
        builder.HasIndex(m => m.GrpcClientId);
        builder.HasIndex(m => m.MachineId);
    }
}
