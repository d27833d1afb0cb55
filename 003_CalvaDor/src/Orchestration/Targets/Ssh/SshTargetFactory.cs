/*
 * Builds an SshTarget for a machine whose endpoint is an SshEndpoint. It loads the endpoint's
 * proxy and account and the machine's policy through lookups over the relational store, then
 * creates SSH paths from a script ticket for the current task. One BashCommandFactory is wired
 * into both the target and the package staging mediators it creates. The SSH client factory
 * receives the endpoint, account, proxy and policy, so connection settings are fixed when the
 * target is created.
 */
using System;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using Octopus.Core.Model.Policies;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Core.Tasks;
using Octopus.Core.Threading;
using Octopus.Core.Util;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Ssh.Connectivity;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Targets.Ssh
{
    public class SshTargetFactory : ITargetFactoryStrategy
    {
        readonly IBundledPackageStore calamari;
        readonly IPackageDeltaFactory packageDeltaFactory;
        readonly ITaskContext taskContext;
        readonly IProcessWideMutex processWideMutex;
        readonly IOctopusFileSystem fileSystem;
        readonly DockerScriptBuilder dockerScriptBuilder;
        readonly SshPaths.Factory sshPathsFactory;
        readonly MachinePolicyHealthCheck machinePolicyHealthCheck;
        readonly SshRemoteEndpointFacade.Factory sshRemoteEndpointFacadeFactory;
        readonly AutoLoadingDocumentLookup<MachinePolicy> machinePolicies;
        readonly AutoLoadingDocumentLookup<Proxy> proxies;
        readonly AutoLoadingDocumentLookup<Core.Model.Environments.Accounts.Account> accounts;
        readonly ISpecificSpacePartition spacePartition;

        public SshTargetFactory(IBundledPackageStore calamari,
            IOctopusRelationalStore relationalStore,
            IPackageDeltaFactory packageDeltaFactory,
            MachinePolicyHealthCheck machinePolicyHealthCheck,
            ITaskContext taskContext,
            IProcessWideMutex processWideMutex,
            IOctopusFileSystem fileSystem,
            DockerScriptBuilder dockerScriptBuilder,
            SshPaths.Factory sshPathsFactory,
            SshRemoteEndpointFacade.Factory sshRemoteEndpointFacadeFactory,
            ISpecificSpacePartition spacePartition)
        {
            this.calamari = calamari;
            this.packageDeltaFactory = packageDeltaFactory;
            this.taskContext = taskContext;
            this.processWideMutex = processWideMutex;
            this.fileSystem = fileSystem;
            this.dockerScriptBuilder = dockerScriptBuilder;
            this.sshPathsFactory = sshPathsFactory;
            this.machinePolicyHealthCheck = machinePolicyHealthCheck;
            this.sshRemoteEndpointFacadeFactory = sshRemoteEndpointFacadeFactory;
            this.spacePartition = spacePartition;
            // Lookups are built once per factory over the relational store; CreateTarget reads
            // proxies, accounts and policies through them.
            machinePolicies = new AutoLoadingDocumentLookup<MachinePolicy>(relationalStore);
            proxies = new AutoLoadingDocumentLookup<Proxy>(relationalStore);
            accounts = new AutoLoadingDocumentLookup<Core.Model.Environments.Accounts.Account>(relationalStore);
        }

        public ITarget CreateTarget(Endpoint endpoint, Machine machine)
        {
            // Guards the cast below: any endpoint that is not an SshEndpoint is rejected here, so
            // sshEndpoint is never null afterwards.
            if (!Supports(endpoint))
                throw new ArgumentException("The endpoint is not supported");

            var sshEndpoint = endpoint as SshEndpoint;

            // A proxy is optional. A null ProxyId gives no proxy, but an id that does not resolve
            // throws, and so does an account that does not resolve.
            var proxy = sshEndpoint.ProxyId != null ? (proxies.Get(sshEndpoint.ProxyId) ?? throw new Exception($"Proxy {sshEndpoint.ProxyId} not found in the database")) : null;
            var account = accounts.Get(sshEndpoint.AccountId) ?? throw new Exception($"Account {sshEndpoint.AccountId} not found in the database");
            // A missing policy does not fail; a new MachinePolicy for the current space is used in
            // its place.
            var machinePolicy = machinePolicies.Get(machine.MachinePolicyId) ?? new MachinePolicy(spacePartition.Space.Id);
            // Paths come from a script ticket created from the task id, so each target built in
            // the same task gets a ticket from the same id.
            var sshPaths = sshPathsFactory(ScriptTicket.Create(taskContext.TaskId));

            var calamariPackageDetails = BundledPackage.GetPlatformCalamari(sshEndpoint.DotNetCorePlatform, BundledPackage.CalamariDotNetCore);

            // The same command factory instance serves the target and every mediator the lambda
            // below creates.
            var commandFactory = new BashCommandFactory(calamari, sshPaths, dockerScriptBuilder, taskContext, calamariPackageDetails);
            // A mediator is built per facade, because each SshTarget connection scope yields a new
            // facade.
            Func<IRemoteEndpointFacade, IPackageStagingMediator> packageStagingMediatorFactory = e => new PackageStagingMediator(e, commandFactory, packageDeltaFactory, fileSystem);

            // The platform is passed on so SshTarget resolves the same Calamari package details as
            // the ones computed above.
            return new SshTarget(commandFactory, machinePolicyHealthCheck, packageStagingMediatorFactory, new SshClientFactory(sshEndpoint, account, proxy, machinePolicy),
                sshRemoteEndpointFacadeFactory, machine, taskContext, calamari, processWideMutex, sshPaths, sshEndpoint.DotNetCorePlatform);
        }

        public bool Supports(Endpoint endpoint)
        {
            return endpoint is SshEndpoint;
        }
    }
}
