/*
 * Assembles an SshWorker for one SSH endpoint and machine. It first loads the endpoint's account
 * inside a short database transaction. It then builds the per-worker objects that share state: one
 * SshPaths tied to the current task's script ticket, one bash command factory using those paths, a
 * staging mediator factory closed over that command factory, and a tentacle factory holding the
 * SSH client factory. Services received by the constructor are passed through unchanged, so each
 * worker gets new path and command objects but the same stores, observer and mutex.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Environments.Endpoints;
using Octopus.Core.Packages;
using Nevermore;
using Octopus.Shared.Configuration;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Shared.Versioning;
using Octopus.Worker.Artifacts;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;
using Octopus.Worker.Ssh.Connectivity;

namespace Octopus.Worker.Ssh
{
    public class SshWorkerFactory
    {
        readonly IApplicationInstanceSelector applicationInstanceSelector;
        readonly IBundledPackageStore calamari;
        readonly IArtifactStore artifactStore;
        readonly IPackageDeltaFactory packageDeltaFactory;
        readonly ITaskContext taskContext;
        readonly IMachineWideMutex machineWideMutex;
        readonly DockerScriptBuilder dockerScriptBuilder;
        readonly IRelationalStore relationalStore;
        readonly MachinePolicyHealthCheck machinePolicyHealthCheck;
        readonly SshCommandObserver observer;
        readonly AppVersion appVersion;
        readonly IExecuteCommand executeCommand;
        
        public SshWorkerFactory(
            IApplicationInstanceSelector applicationInstanceSelector, 
            IBundledPackageStore calamari,
            IRelationalStore relationalStore,
            IArtifactStore artifactStore, 
            IPackageDeltaFactory packageDeltaFactory,
            MachinePolicyHealthCheck machinePolicyHealthCheck,
            ITaskContext taskContext,
            IMachineWideMutex machineWideMutex,
            DockerScriptBuilder dockerScriptBuilder,
            SshCommandObserver observer,
            AppVersion appVersion,
            IExecuteCommand executeCommand)
        {
            this.applicationInstanceSelector = applicationInstanceSelector;
            this.calamari = calamari;           
            this.artifactStore = artifactStore;
            this.packageDeltaFactory = packageDeltaFactory;
            this.taskContext = taskContext;
            this.machineWideMutex = machineWideMutex;
            this.dockerScriptBuilder = dockerScriptBuilder;
            this.observer = observer;
            this.appVersion = appVersion;
            this.relationalStore = relationalStore;
            this.machinePolicyHealthCheck = machinePolicyHealthCheck;
            this.executeCommand = executeCommand;
        }      

        public SshWorker CreateWorker(SshEndpoint endpoint, Machine machine)
        {
            Account account;
            // The transaction only wraps the account load and is disposed right after it, so no
            // transaction stays open while the worker is built or used.
            using (var transaction = relationalStore.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "SshWorkerFactory"))
            {
                // Whatever is loaded goes straight to SshClientFactory, which checks the account
                // for null only when a connection is first attempted.
                account = transaction.Load<Account>(endpoint.AccountId);
            }
            var clientFactory = new SshClientFactory(endpoint, account);

            // The command factory and the tentacle factory both receive this same SshPaths
            // instance.
            var sshPaths = new SshPaths(applicationInstanceSelector, calamari, ScriptTicket.Create(taskContext.TaskId));

            var commandFactory = new BashCommandFactory(
                applicationInstanceSelector,
                calamari,
                sshPaths,
                dockerScriptBuilder,
                taskContext);

            // Takes the remote facade as an argument, so StagePackage can build a mediator around
            // each freshly created tentacle.
            var packageStagingMediatorFactory = new Func<IRemoteEndpointFacade, IPackageStagingMediator>(
                e => new PackageStagingMediator(e, commandFactory, packageDeltaFactory)
            );

            var sshTentacleFactory = new SshTentacleFactory(artifactStore, clientFactory, observer, sshPaths, taskContext, executeCommand);
            return new SshWorker(
                commandFactory,
                machinePolicyHealthCheck,
                packageStagingMediatorFactory,
                sshTentacleFactory,
                appVersion,
                machine,
                taskContext,
                calamari,
                machineWideMutex);
        }      
    }   
}
