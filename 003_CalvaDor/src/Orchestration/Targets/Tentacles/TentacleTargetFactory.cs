/*
 * Builds TentacleTarget instances for TentacleEndpoint endpoints. CreateTarget resolves the
 * machine's policy and optional proxy from the relational store, builds a Halibut ServiceEndPoint
 * from the endpoint's URI and thumbprint, and applies the policy to it. It then creates Halibut
 * clients for the script and file transfer services. It wraps these in a
 * TentacleRemoteEndpointFacade and a PackageStagingMediator that together back the returned
 * target. The injected services are held for the factory's lifetime and shared by every target it
 * creates.
 */
using System;
using Halibut;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using Octopus.Core.Model.Policies;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Core.Tasks;
using Octopus.Core.Threading;
using Octopus.Core.Util;
using CalvaDor.Orchestration.Targets.Artifacts;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Targets.Tentacles
{
    public class TentacleTargetFactory : ITargetFactoryStrategy
    {
        private readonly HalibutRuntime halibut;
        private readonly TentacleCommandFactory commandFactory;
        private readonly MachinePolicyHealthCheck machinePolicyHealthCheck;
        private readonly IBundledPackageStore calamari;
        private readonly IArtifactStore artifactStore;
        private readonly ITaskContext taskContext;
        private readonly IOctopusFileSystem fileSystem;
        private readonly IProcessWideMutex processWideMutex;
        private readonly IPackageDeltaFactory packageDeltaFactory;
        private readonly IExecuteCommand executeCommand;
        /// <summary>
        /// Both lookups are built over the injected store in the constructor; the store itself is
        /// not kept as a field.
        /// </summary>
        private readonly AutoLoadingDocumentLookup<MachinePolicy> machinePolicies;
        private readonly AutoLoadingDocumentLookup<Proxy> proxies;
        private readonly ISpecificSpacePartition spacePartition;

        public TentacleTargetFactory(
            HalibutRuntime halibut,
            TentacleCommandFactory commandFactory,
            MachinePolicyHealthCheck machinePolicyHealthCheck,
            IOctopusRelationalStore store, 
            IBundledPackageStore calamari, 
            IArtifactStore artifactStore, 
            ITaskContext taskContext, 
            IOctopusFileSystem fileSystem,
            IProcessWideMutex processWideMutex, 
            IPackageDeltaFactory packageDeltaFactory,
            IExecuteCommand executeCommand,
            ISpecificSpacePartition spacePartition)
        {
            this.halibut = halibut;
            this.commandFactory = commandFactory;
            this.machinePolicyHealthCheck = machinePolicyHealthCheck;
            this.calamari = calamari;
            this.artifactStore = artifactStore;
            this.taskContext = taskContext;
            this.fileSystem = fileSystem;
            this.processWideMutex = processWideMutex;
            this.packageDeltaFactory = packageDeltaFactory;
            this.executeCommand = executeCommand;
            this.spacePartition = spacePartition;
            this.machinePolicies = new AutoLoadingDocumentLookup<MachinePolicy>(store);
            this.proxies = new AutoLoadingDocumentLookup<Proxy>(store);
        }

        public ITarget CreateTarget(Endpoint endpoint, Machine machine)
        {
            // Supports only accepts TentacleEndpoint, so the cast below cannot fail once this
            // check passes.
            if (!Supports(endpoint))
                throw new ArgumentException("The endpoint is not supported");

            var tentacleEndpoint = (TentacleEndpoint)endpoint;

            // Falls back to a new MachinePolicy for the current space both when the machine has no
            // policy id and when the id is not found.
            var machinePolicy = machine.MachinePolicyId != null
                ? machinePolicies.Get(machine.MachinePolicyId) ?? new MachinePolicy(spacePartition.Space.Id)  
                : new MachinePolicy(spacePartition.Space.Id);

            // The proxy id is read from machine.Endpoint, not from the endpoint argument. It stays
            // null when that endpoint does not implement IEndpointWithProxy.
            var proxyId = (machine.Endpoint as IEndpointWithProxy)?.ProxyId;
            // A missing proxy record is an error, whereas a missing policy is replaced with a
            // default. With no proxy id, no proxy details are passed to the ServiceEndPoint.
            var proxy = proxyId != null ? proxies.Get(proxyId) ?? throw new Exception($"Proxy {proxyId} not found in the database") : null;

            var tentacleServiceEndpoint = new ServiceEndPoint(
                tentacleEndpoint.Uri,
                tentacleEndpoint.Thumbprint, 
                proxy?.ToProxyDetails());

            // The policy is applied to the service endpoint before any Halibut client is created
            // from it.
            machinePolicy.ApplyTo(tentacleServiceEndpoint);

            // Both clients target the same service endpoint. The script client is also passed
            // straight to TentacleTarget as its IScriptService, separately from the facade.
            var scripts = halibut.CreateClient<IScriptService>(tentacleServiceEndpoint);
            var files = halibut.CreateClient<IFileTransferService>(tentacleServiceEndpoint);

            var remoteEndpointFacade = new TentacleRemoteEndpointFacade(scripts, files, artifactStore, taskContext, executeCommand );

            var packageStagingMediator = new PackageStagingMediator(remoteEndpointFacade, commandFactory, packageDeltaFactory, fileSystem);
            // The platform string for the Calamari package is passed as null here.
            return new TentacleTarget(remoteEndpointFacade, machinePolicyHealthCheck, commandFactory, packageStagingMediator, machine,
                taskContext, processWideMutex, calamari, scripts, null);
        }

        public bool Supports(Endpoint endpoint)
        {
            return endpoint is TentacleEndpoint;
        }
    }
}
