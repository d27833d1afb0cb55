/*
 * Runs a raw script command on a machine over SSH. ExecuteRawScript first builds an
 * SshClientFactory from the machine's SSH endpoint, its optional proxy, its account and its
 * machine policy. It then opens a ConnectionScope logged against the correlation id, builds the
 * paths for the script ticket and machine, and hands the command to an executor built from the
 * connection and those paths. CreateSshClientFactory does all the document lookups, so a bad
 * endpoint or a missing proxy fails before any connection scope exists.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using Octopus.Core.Features.MachinePolicies;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Policies;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Ssh.Connectivity;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.Targets.Ssh
{
    internal class SshBashCommandExecutor : ISshBashCommandExecutor
    {
        /// <summary>
        /// Factory delegate that turns a connection scope and a set of paths into the executor that
        /// actually runs the command.
        /// </summary>
        private readonly SshBashExecutor.Factory sshExecutorFactory;
        private readonly ITaskLogFactory taskLogFactory;
        private readonly SshBashPaths.Factory sshBashPathsFactory;
        private readonly IDocumentStore<SpaceAccount, string> accountsDocumentStore;
        private readonly IDocumentStore<MachinePolicy, string> machinePoliciesDocumentStore;
        /// <summary>
        /// The space partition is lazy and is only resolved when a machine has no machine policy.
        /// </summary>
        private readonly Lazy<Octopus.Core.Spaces.ISpecificSpacePartition> spacePartition;
        private readonly Octopus.Core.Model.Machines.IEndpointService endpointService;
        private readonly IDocumentStore<Proxy, string> proxiesDocumentStore;
        private readonly IMachinePolicyFactory machinePolicyFactory;

        public SshBashCommandExecutor(SshBashExecutor.Factory sshExecutorFactory,
                                      ITaskLogFactory taskLogFactory,
                                      SshBashPaths.Factory sshBashPathsFactory,
                                      IDocumentStore<SpaceAccount, string> accountsDocumentStore,
                                      IDocumentStore<MachinePolicy, string> machinePoliciesDocumentStore,
                                      Lazy<Core.Spaces.ISpecificSpacePartition> spacePartition,
                                      Core.Model.Machines.IEndpointService endpointService,
                                      IDocumentStore<Proxy, string> proxiesDocumentStore,
                                      IMachinePolicyFactory machinePolicyFactory)
        {
            this.sshExecutorFactory = sshExecutorFactory;
            this.taskLogFactory = taskLogFactory;
            this.sshBashPathsFactory = sshBashPathsFactory;
            this.accountsDocumentStore = accountsDocumentStore;
            this.machinePoliciesDocumentStore = machinePoliciesDocumentStore;
            this.spacePartition = spacePartition;
            this.endpointService = endpointService;
            this.proxiesDocumentStore = proxiesDocumentStore;
            this.machinePolicyFactory = machinePolicyFactory;
        }

        public async Task<ScriptResult> ExecuteRawScript(ExecuteScriptCommand command,
                                                         Machine machine,
                                                         CorrelationId correlationId,
                                                         ScriptTicket scriptTicket,
                                                         ScriptOutputActionHandler scriptOutputActionHandler,
                                                         CancellationToken cancellationToken)
        {
            // Lookups happen before the task log and connection are created; any lookup exception
            // propagates to the caller.
            var connectionFactory = await CreateSshClientFactory(machine, cancellationToken);
            var taskLog = taskLogFactory.Create(correlationId);
            // The using declaration disposes the connection when the method returns, which is
            // after the awaited ExecuteCommand has finished.
            using var connection = new ConnectionScope(connectionFactory, taskLog);

            // Paths and executor are built fresh for each call from this script ticket and
            // machine, so nothing is shared between runs.
            var sshBashPaths = sshBashPathsFactory(scriptTicket, machine);
            var executor = sshExecutorFactory(connection, sshBashPaths);

            return await executor.ExecuteCommand(command, taskLog, scriptOutputActionHandler, cancellationToken);
        }
        
        
        async Task<SshClientFactory> CreateSshClientFactory(Machine machine, CancellationToken cancellationToken)
        {
            // A null endpoint also fails this type pattern and throws the same ArgumentException.
            if (machine.Endpoint is not SshEndpoint sshEndpoint)
            {
                throw new ArgumentException($"Machine {machine.Id} does not have an SSH endpoint.");
            }

            Proxy proxy = null;
            // A proxy is optional; when the endpoint has no proxy id, null is passed to the client
            // factory.
            if (endpointService.TryGetProxyId(machine.Endpoint, out var proxyId))
            {
                // Check if the given machine uses a Proxy and pass it on if its the case
                proxy = await proxiesDocumentStore.GetAsync(proxyId, cancellationToken) ?? throw new Exception($"Proxy {proxyId} not found in the database");
            }

            var spaceAccount = await accountsDocumentStore.GetAsync(sshEndpoint.AccountId, cancellationToken);

            // With no policy id, an empty policy is created for the current space, which is the
            // only place the lazy space partition is evaluated.
            var policy = machine.MachinePolicyId == null
                ? await machinePolicyFactory.CreateEmpty(spacePartition.Value.SpaceId, cancellationToken)
                : await machinePoliciesDocumentStore.GetAsync(machine.MachinePolicyId, cancellationToken);
            
            // The stored endpoint is mapped to the executions endpoint model and cast, then
            // combined with the account, proxy and policy into one factory.
            var connectionFactory = new SshClientFactory((ExecutionsSshEndpoint)MapFromEndpointToExecutionsEndpoint.Map(sshEndpoint, endpointService), spaceAccount, proxy, policy);
            return connectionFactory;
        }
    }
}
