/*
 * Creates the execution target for a machine, with one method each for Kubernetes tentacle,
 * tentacle and SSH endpoints. Each method first loads what the connection needs: an optional
 * proxy, the machine policy and, for SSH only, the account. Each lookup runs in its own unit of
 * work. The results are wrapped in a remote endpoint facade or SSH client factory, together with
 * the shared script output filter factory and a logger carrying machine context. Tentacle targets
 * also record whether an in-grace-period is supported.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.MachinePolicies;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Policies;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ExecutionTargets;
using CalvaDor.Orchestration.Targets.Ssh;
using CalvaDor.Orchestration.Targets.Ssh.Connectivity;
using CalvaDor.Orchestration.Targets.Tentacles;
using Octopus.Tentacle.Contracts;
using Serilog;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.ExecutionsV2.Machines;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;

public class ExecutionTargetFactory : IExecutionTargetFactory
{
    readonly SshRemoteEndpointFacade.IFactory sshRemoteEndpointFacadeFactory;
    readonly ITentacleRemoteEndpointFacadeFactory tentacleRemoteEndpointFacadeFactory;
    /// <summary>
    /// Resolved only when a machine policy is fetched, to supply the space id for an empty fallback
    /// policy.
    /// </summary>
    readonly Lazy<ISpecificSpacePartition> spacePartition;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly IEndpointService endpointService;
    readonly IMachinePolicyFactory machinePolicyFactory;

    readonly ScriptOutputFilter.Factory scriptFilterFactory;
    readonly ILogger logger;

    public ExecutionTargetFactory(SshRemoteEndpointFacade.IFactory sshRemoteEndpointFacadeFactory,
        ITentacleRemoteEndpointFacadeFactory tentacleRemoteEndpointFacadeFactory,
        Lazy<ISpecificSpacePartition> spacePartition,
        IUnitOfWorkExecutor unitOfWorkExecutor,
        IEndpointService endpointService,
        IMachinePolicyFactory machinePolicyFactory,
        ScriptOutputFilter.Factory scriptFilterFactory,
        ILogger logger)
    {
        this.sshRemoteEndpointFacadeFactory = sshRemoteEndpointFacadeFactory;
        this.tentacleRemoteEndpointFacadeFactory = tentacleRemoteEndpointFacadeFactory;
        this.spacePartition = spacePartition;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.endpointService = endpointService;
        this.machinePolicyFactory = machinePolicyFactory;

        this.scriptFilterFactory = scriptFilterFactory;
        this.logger = logger;
    }

    public async Task<TentacleExecutionTarget> CreateForKubernetesTentacle(ExecutionsMachine machine, ExecutionsKubernetesTentacleEndpoint kubernetesTentacleEndpoint, CancellationToken cancellationToken)
    {
        var proxy = await CreateProxy(machine, cancellationToken);
        var machinePolicy = await GetMachinePolicy(machine, cancellationToken);
        var tentacleEndpoint = kubernetesTentacleEndpoint.TentacleEndpointConfiguration;
        // Grace-period support depends on the Kubernetes tentacle's communication mode: Polling
        // gives true, and any other mode gives false.
        var inGracePeriodSupported = tentacleEndpoint.TentacleCommunicationMode == ExecutionsTentacleCommunicationMode.Polling;
        var logger = this.logger.ForExecutionsMachine<TentacleRemoteEndpointFacade>(machine);
        return new TentacleExecutionTarget(
            tentacleRemoteEndpointFacadeFactory.Create(tentacleEndpoint, machinePolicy, proxy, machine, logger),
            scriptFilterFactory,
            logger,
            inGracePeriodSupported);
    }

    public async Task<TentacleExecutionTarget> CreateForTentacle(ExecutionsMachine machine, ExecutionsEndpoint endpoint, IExecutionsTentacleEndpoint tentacleEndpoint, CancellationToken cancellationToken)
    {
        var proxy = await CreateProxy(machine, cancellationToken);
        var machinePolicy = await GetMachinePolicy(machine, cancellationToken);

        // Here the support is decided by the endpoint's runtime type rather than a mode field.
        // Only a polling tentacle endpoint yields true.
        var inGracePeriodSupported = endpoint is ExecutionsPollingTentacleEndpoint;

        var logger = this.logger.ForExecutionsMachine<TentacleRemoteEndpointFacade>(machine);
        return new TentacleExecutionTarget(
            tentacleRemoteEndpointFacadeFactory.Create(tentacleEndpoint, machinePolicy, proxy, machine, logger),
            scriptFilterFactory,
            logger,
            inGracePeriodSupported);
    }

    public async Task<ISshBashExecutionTarget> CreateForSsh(
        ExecutionsMachine machine,
        ScriptTicket scriptTicket,
        ExecutionsSshEndpoint sshEnd,
        CancellationToken cancellationToken)
    {
        var proxy = await CreateProxy(machine, cancellationToken);
        var account = await GetAccounts(sshEnd.AccountId, cancellationToken);
        var machinePolicy = await GetMachinePolicy(machine, cancellationToken);
        // The remote script paths are derived from the script ticket and the machine slug, so each
        // ticket gets its own location on that machine.
        var paths = new SshBashPaths(scriptTicket, machine.Slug);

        // The SSH logger gets its machine context from three explicit properties instead of the
        // ForExecutionsMachine helper used for tentacles.
        var logger = this.logger
            .ForContext("MachineId", machine.Id)
            .ForContext("DeploymentTargetType", machine.Endpoint.DeploymentTargetType.DisplayName)
            .ForContext("MachineType", machine.GetType().Name);

        // The client factory captures the endpoint, account, proxy and policy. The SSH target uses
        // it to open connections later, rather than connecting here.
        var facadeFactory = new SshClientFactory(sshEnd, account, proxy, machinePolicy);
        return new SshBashExecutionTarget(
            facadeFactory,
            sshRemoteEndpointFacadeFactory,
            paths,
            scriptFilterFactory,
            logger);
    }

    /// <summary>
    /// Returns null when the endpoint has no proxy configured. A configured proxy id that is not in
    /// the store throws, so target creation fails instead of connecting without the proxy.
    /// </summary>
    async Task<Proxy> CreateProxy(ExecutionsMachine machine, CancellationToken cancellationToken)
    {
        if (endpointService.TryGetProxyId(machine.Endpoint, out var proxyId))
        {
            // The operation name passed to the executor labels this unit of work.
            var proxy = await unitOfWorkExecutor.Execute(
                (IDocumentStore<Proxy, string> proxiesDocumentStore, CancellationToken ct) => proxiesDocumentStore
                    .GetAsync(proxyId, ct), cancellationToken, "CreateProxy");

            if (proxy != null)
                return proxy;
            
            throw new Exception($"Proxy {proxyId} not found in the database");
        }
    
        return null;
    }
    
    /// <summary>
    /// Delegates to GetMachinePolicyOrCreateEmpty, so a machine with no policy id, or an id whose
    /// document is missing, gets an empty policy for the current space instead of null.
    /// </summary>
    async Task<MachinePolicy> GetMachinePolicy(ExecutionsMachine machine, CancellationToken cancellationToken)
    {
        return await unitOfWorkExecutor.Execute(
            async (IDocumentStore<MachinePolicy, string> machinePoliciesDocumentStore,
                CancellationToken ct) => await machinePolicyFactory.GetMachinePolicyOrCreateEmpty(machine.MachinePolicyId, spacePartition.Value.SpaceId, machinePoliciesDocumentStore, ct),
            cancellationToken, "GetMachinePolicy");
    }
    
    /// <summary>
    /// Loads the account named by the SSH endpoint in its own unit of work, returning whatever the
    /// store holds for that id.
    /// </summary>
    async Task<SpaceAccount> GetAccounts(string accountId, CancellationToken cancellationToken)
    {
        return await unitOfWorkExecutor.Execute(
            async (IDocumentStore<SpaceAccount, string> accountsDocumentStore,
                CancellationToken ct) => await accountsDocumentStore.GetAsync(accountId, ct),
            cancellationToken, "GetAccounts");
    }
}
