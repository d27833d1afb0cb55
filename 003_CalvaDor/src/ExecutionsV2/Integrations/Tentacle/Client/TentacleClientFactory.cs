/*
 * Builds a Tentacle client either for a worker supplied with the request or for a machine looked
 * up by ID. Expected misses return a null client with an error message rather than throwing. Every
 * successful path ends in TentacleClientForMachine. That method requires a Tentacle endpoint
 * configuration and a thumbprint, and it loads the machine policy for the current space. It also
 * loads the proxy when the endpoint names one. It then hands these, together with the Halibut
 * runtime and a machine-scoped logger, to ConfiguredTentacleClientFactory.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using Octopus.Core.Features.MachinePolicies;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Policies;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.Targets.Tentacles;
using Octopus.Tentacle.Client;
using Serilog;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle.Client;

public class TentacleClientFactory: ITentacleClientFactory
{
    IDocumentStore<DeploymentTarget, string> deploymentTargetStore;
    IMachinePolicyFactory machinePolicyFactory;
    Lazy<ISpecificSpacePartition> spacePartition;
    ILogger logger;
    ConfiguredTentacleClientFactory configuredTentacleClientFactory;
    IDocumentStore<Proxy, string> proxyStore;
    IEndpointService endpointService;
    private IDocumentStore<MachinePolicy, string> machinePolicyStore;
    private IHalibutRuntime halibut;

    public TentacleClientFactory(
        IDocumentStore<DeploymentTarget, string> deploymentTargetStore,
        IDocumentStore<MachinePolicy, string> machinePolicyStore,
        IEndpointService endpointService,
        IDocumentStore<Proxy, string> proxyStore,
        IHalibutRuntime halibut,
        IMachinePolicyFactory machinePolicyFactory,
        Lazy<ISpecificSpacePartition> specificSpacePartition,
        ConfiguredTentacleClientFactory configuredTentacleClientFactory,
        ILogger logger)
    {
        this.deploymentTargetStore = deploymentTargetStore;
        this.machinePolicyStore = machinePolicyStore;
        this.endpointService = endpointService;
        this.proxyStore = proxyStore;
        this.halibut = halibut;
        this.machinePolicyFactory = machinePolicyFactory;
        this.spacePartition = specificSpacePartition;
        this.logger = logger;
        this.configuredTentacleClientFactory = configuredTentacleClientFactory;
    }

    /// <summary>
    /// A supplied worker DTO takes priority: machineId is only used when possibleWorker is null.
    /// </summary>
    public async Task<(TentacleClient TentacleClient, string? ErrorMessage)> CreateTentacleClient(MachineId machineId, WorkerDto? possibleWorker, CancellationToken cancellationToken)
    {
        if (possibleWorker != null)
        {
            var worker = MapFromWorkerDtoToExecutionsWorker.Map(possibleWorker);
            return await CreateTentacleClientForWorker(worker, cancellationToken);
        }

        return await CreateTentacleClientForMachine(machineId, cancellationToken);
    }

    async Task<(TentacleClient TentacleClient, string? ErrorMessage)> CreateTentacleClientForWorker(ExecutionsWorker worker, CancellationToken cancellationToken)
    {
        return await TentacleClientForMachine(worker, cancellationToken);
    }

    /// <summary>
    /// Entry point for callers that already hold a mapped ExecutionsWorker; it follows the same
    /// path as the private worker helper.
    /// </summary>
    public async Task<(TentacleClient TentacleClient, string? ErrorMessage)> CreateClientForWorker(ExecutionsWorker worker, CancellationToken cancellationToken)
    {
        return await TentacleClientForMachine(worker, cancellationToken);
    }

    async Task<(TentacleClient TentacleClient, string? ErrorMessage)> CreateTentacleClientForMachine(MachineId machineId, CancellationToken cancellationToken)
    {
        // A missing target gives a null client and a message naming the ID, not an exception.
        var deploymentTarget = await deploymentTargetStore.GetOrNullAsync(machineId.Value, cancellationToken);
        if (deploymentTarget is null)
        {
            return (null, $"Could not find machine with ID {machineId}");
        }
            
        var executionsMachine = MapToExecutionsMachine(deploymentTarget);
        if (executionsMachine is null)
        {
            return (null, "Could not map machine to executions machine");
        }
        
        return await TentacleClientForMachine(executionsMachine, cancellationToken);
    }

    /// <summary>
    /// Worker is tested before DeploymentTarget. Any other machine type maps to null, which the
    /// caller turns into an error message.
    /// </summary>
    private ExecutionsMachine? MapToExecutionsMachine(Octopus.Core.Model.Machines.Machine machine)
    {
        if (machine is Worker worker)
        {
            return MapFromWorkerToExecutionsWorker.Map(
                worker,
                EndpointMappingData.CreateFrom(worker.Endpoint, endpointService));
        }

        if (machine is DeploymentTarget dt)
        {
            return MapFromDeploymentTargetToExecutionsDeploymentTarget.Map(
                dt,
                EndpointMappingData.CreateFrom(dt.Endpoint, endpointService));
        }

        return null;
    }

    async Task<(TentacleClient? TentacleClient, string? ErrorMessage)> TentacleClientForMachine(ExecutionsMachine machine, CancellationToken cancellationToken)
    {
        // Checked first, so a non-Tentacle endpoint returns before the policy or proxy stores are
        // queried.
        if (!machine.Endpoint.TryGetTentacleEndpointConfiguration(out var tentacleEndpointConfiguration))
        {
            return (null, "Machine is not a tentacle.");
        }

        // The space ID comes from the lazy partition, so the partition is first resolved here and
        // only for Tentacle endpoints.
        var machinePolicy = await machinePolicyFactory.GetMachinePolicyOrCreateEmpty(
            machine.MachinePolicyId,
            spacePartition.Value.GetSpaceId(),
            machinePolicyStore,
            cancellationToken);

        // Stays null when the endpoint names no proxy, and is then passed to the client factory as
        // null.
        Proxy? proxy = null;

        if (machine.Endpoint.TryGetProxyId(out var proxyAccountId))
        {
            proxy = await proxyStore.GetAsync(proxyAccountId, cancellationToken);
        }

        // This check runs after the policy and proxy loads, so an endpoint without a thumbprint
        // still performs those lookups before failing.
        if (!tentacleEndpointConfiguration.TryGetThumbPrint(out var remoteThumbprint))
        {
            return (null, "Tentacle endpoint had no thumbprint");
        }

        // The logger is scoped to this machine, so client diagnostics can be traced back to it.
        var machineLogger = logger.ForExecutionsMachine<TentacleClientFactory>(machine);

        var tentacleClient = configuredTentacleClientFactory.Create(
            tentacleEndpointConfiguration,
            machinePolicy,
            proxy,
            halibut,
            machineLogger, 
            false);

        return (tentacleClient, null);
    }
}
