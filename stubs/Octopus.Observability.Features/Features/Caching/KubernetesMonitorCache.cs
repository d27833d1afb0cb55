// Stand-in for the Kubernetes monitor's server-side library (outside code that no registry here serves): written from this program's calls.
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Observability;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Observability;

namespace Octopus.Observability.Features.Caching;

/// <summary>
/// The clusters (machines) each monitor installation is linked to, read from the stored Kubernetes
/// monitors and kept per node. A machine not in the cached set is read again before the answer is
/// no, so a monitor linked after the set was read is still let through.
/// </summary>
public class KubernetesMonitorCache
{
    readonly ISystemScopedUnitOfWorkExecutor unitOfWorkExecutor;
    readonly ConcurrentDictionary<KubernetesMonitorInstallationId, ImmutableHashSet<MachineId>> machinesByInstallation = new();

    public KubernetesMonitorCache(ISystemScopedUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public async Task<bool> MonitorCanActOnMachine(KubernetesMonitorInstallationId? installationId, MachineId? machineId, CancellationToken cancellationToken)
    {
        if (installationId is null || machineId is null)
        {
            return false;
        }

        if (machinesByInstallation.TryGetValue(installationId, out var cached) && cached.Contains(machineId))
        {
            return true;
        }

        var machineIds = await ReadMachineIds(installationId, cancellationToken);
        machinesByInstallation[installationId] = machineIds;
        return machineIds.Contains(machineId);
    }

    /// <summary>
    /// Forgets the link between an installation and a machine (its monitor was deleted).
    /// </summary>
    public void Remove(KubernetesMonitorInstallationId installationId, MachineId machineId, CancellationToken cancellationToken)
    {
        machinesByInstallation.AddOrUpdate(installationId,
            _ => ImmutableHashSet<MachineId>.Empty,
            (_, machineIds) => machineIds.Remove(machineId));
    }

    Task<ImmutableHashSet<MachineId>> ReadMachineIds(KubernetesMonitorInstallationId installationId, CancellationToken cancellationToken)
        => unitOfWorkExecutor.Execute(
            async (IReadOnlyDocumentStore<KubernetesMonitor, KubernetesMonitorId> kubernetesMonitorStore, CancellationToken ct) =>
            {
                var monitors = await kubernetesMonitorStore.Query()
                    .Where(m => m.InstallationId == installationId)
                    .ToListAsync(ct);
                return monitors.Select(m => m.MachineId).ToImmutableHashSet();
            },
            cancellationToken,
            nameof(MonitorCanActOnMachine));
}
