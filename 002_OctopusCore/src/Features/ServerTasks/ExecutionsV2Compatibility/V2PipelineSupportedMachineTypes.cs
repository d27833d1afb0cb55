/*
 * Finds machines whose endpoint type the V2 pipeline does not accept and returns their distinct
 * endpoint type names in sorted order. The check compares each endpoint's runtime type with a
 * fixed list, so an empty result means every machine passed. Deployment targets use a wider list
 * than workers. For the duration of one call, toggles can add offline drop, which needs two
 * toggles enabled, and SSH, which needs one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Machines.Workers;
using CalvaDor.Extensibility.Sashimi.AzureAppService.Endpoints;
using CalvaDor.Extensibility.Sashimi.AzureServiceFabric.Endpoints;

namespace Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility;

public static class V2PipelineSupportedMachineTypes
{
    /// <summary>
    /// Matching uses exact runtime types, so a subclass of a listed endpoint type is reported as
    /// unsupported.
    /// </summary>
    static readonly Type[] SupportedDeploymentTargets =
    [
        typeof(ListeningTentacleEndpoint),
        typeof(PollingTentacleEndpoint),
        typeof(AzureServiceFabricClusterEndpoint),
        typeof(AzureWebAppEndpoint),
        typeof(CloudRegionEndpoint),
        typeof(KubernetesEndpoint),
        typeof(KubernetesTentacleEndpoint)
    ];

    static readonly Type[] SupportedWorkers =
    [
        typeof(ListeningTentacleEndpoint),
        typeof(PollingTentacleEndpoint),
        typeof(KubernetesTentacleEndpoint)
    ];

    public static async Task<string[]> GetUnsupportedTargetTypes(IReadOnlyList<Machine> machines,
        AllowOfflineDropOnResilientPipelineFeatureToggle allowOfflineDropOnResilientPipelineFeatureToggle,
        AllowSshOnResilientPipelineFeatureToggle allowSshOnResilientPipelineFeatureToggle,
        UseCommonOfflineDropFeatureToggle useCommonOfflineDropFeatureToggle,
        CancellationToken cancellationToken)
    {
        // Copied into a new list on each call, so toggle-driven additions never change the shared
        // static array.
        var supportedDeploymentTargets = SupportedDeploymentTargets.ToList();

        var shouldAddOfflineDrop = await allowOfflineDropOnResilientPipelineFeatureToggle.IsEnabled(cancellationToken);
        if (shouldAddOfflineDrop)
        {
            // The common offline drop toggle is consulted only when the first toggle is on; if
            // either is off, offline drop stays unsupported.
            shouldAddOfflineDrop = await useCommonOfflineDropFeatureToggle.IsEnabled(cancellationToken);
        }

        if (shouldAddOfflineDrop)
        {
            supportedDeploymentTargets.Add(typeof(OfflineDropEndpoint));
        }

        if (await allowSshOnResilientPipelineFeatureToggle.IsEnabled(cancellationToken))
        {
            supportedDeploymentTargets.Add(typeof(SshEndpoint));
        }

        return ToDistinctMachineTypes(machines.Where(x => !Supported(x, supportedDeploymentTargets)));
    }

    public static string[] GetUnsupportedWorkerTypes(IReadOnlyList<Worker> workers)
    {
        return ToDistinctMachineTypes(workers.Where(x => !Supported(x, SupportedWorkers)));
    }

    static bool Supported(Machine machine, IEnumerable<Type> supportedEndpointTypes)
    {
        var type = machine.Endpoint.GetType();
        return supportedEndpointTypes.Contains(type);
    }

    /// <summary>
    /// For example, machines with endpoint types Ssh, Cloud, Ssh give ["Cloud", "Ssh"] with the
    /// full type names; duplicates collapse and the order is sorted.
    /// </summary>
    public static string[] ToDistinctMachineTypes(IEnumerable<Machine> machines)
    {
        return machines.Select(x => x.Endpoint.GetType().Name)
            .Distinct()
            .Order()
            .ToArray();
    }
}
