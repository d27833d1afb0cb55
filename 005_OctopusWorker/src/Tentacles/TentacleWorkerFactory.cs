/*
 * Builds a TentacleWorker for one endpoint and machine by wiring Halibut clients to the worker's
 * collaborators. Each call creates fresh script and file-transfer clients for the endpoint, an
 * observer and a facade on top of them, and mediators that share that facade, while the factory's
 * own dependencies are shared by every worker it builds. The bundled package store held as
 * calamari also supplies the Tentacle package to the upgrade mediator.
 */
using Halibut;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Endpoints;
using Octopus.Core.Packages;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Time;
using Octopus.Worker.Artifacts;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Tentacles
{
    public class TentacleWorkerFactory
    {
        private readonly HalibutRuntime halibut;
        private readonly TentacleCommandFactory commandFactory;
        private readonly MachinePolicyHealthCheck machinePolicyHealthCheck;
        private readonly IBundledPackageStore calamari;
        private readonly ISleep sleep;
        private readonly IArtifactStore artifactStore;
        private readonly ITaskContext taskContext;
        private readonly IMachineWideMutex machineWideMutex;
        private readonly IPackageDeltaFactory packageDeltaFactory;
        private readonly IExecuteCommand executeCommand;

        public TentacleWorkerFactory(
            HalibutRuntime halibut,
            TentacleCommandFactory commandFactory,
            MachinePolicyHealthCheck machinePolicyHealthCheck,
            IBundledPackageStore calamari,
            ISleep sleep,
            IArtifactStore artifactStore,
            ITaskContext taskContext,
            IMachineWideMutex machineWideMutex,
            IPackageDeltaFactory packageDeltaFactory,
            IExecuteCommand executeCommand)
        {
            this.halibut = halibut;
            this.commandFactory = commandFactory;
            this.machinePolicyHealthCheck = machinePolicyHealthCheck;
            this.calamari = calamari;
            this.sleep = sleep;
            this.artifactStore = artifactStore;
            this.taskContext = taskContext;
            this.machineWideMutex = machineWideMutex;
            this.packageDeltaFactory = packageDeltaFactory;
            this.executeCommand = executeCommand;
        }

        public TentacleWorker CreateWorker(TentacleEndpoint endpoint, Machine machine)
        {
            // Both clients are created for the same service endpoint, so scripts and file
            // transfers reach the same agent.
            var script = halibut.CreateClient<IScriptService>(endpoint.GetServiceEndPoint());
            var file = halibut.CreateClient<IFileTransferService>(endpoint.GetServiceEndPoint());

            var observer = new ScriptObserver(script, taskContext, sleep);
            // This facade is the only path commands take to the agent; the staging mediator, the
            // upgrade mediator and the worker all share it.
            var tentacle = new TentacleRemoteEndpointFacade(script, file, observer, artifactStore, taskContext, executeCommand);

            var packageStagingMediator = new PackageStagingMediator(tentacle, commandFactory, packageDeltaFactory);
            var upgradeMediator = new TentacleUpgradeMediator(tentacle, calamari, commandFactory, taskContext);

            // The script client and observer are also passed to the worker, which hands them to
            // its Calamari precondition checks.
            return new TentacleWorker(tentacle, machinePolicyHealthCheck, commandFactory, packageStagingMediator, upgradeMediator, machine, taskContext, machineWideMutex, calamari, script, observer);
        }
    }    

}
