/*
 * Creates an AzureCloudServiceWorker for a cloud-service endpoint. The factory holds the services
 * that every worker needs, loads the endpoint's Azure account from the relational store, and pairs
 * that account with the endpoint's cloud-service name. The account is read inside a transaction
 * that is disposed as soon as the worker has been built.
 */
using Nevermore;
using Octopus.Core.Model.Environments.Endpoints;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Shared.Versioning;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Azure
{
    public class AzureCloudServiceWorkerFactory
    {
        private readonly IAzureCommandFactory commandFactory;
        private readonly IOctopusFileSystem fileSystem;
        /// <summary>
        /// The bundled package store, passed to each worker as its IBundledPackageStore argument.
        /// </summary>
        private readonly IBundledPackageStore calamari;
        private readonly ILocalScriptRunner localScriptRunner;
        private readonly ITaskContext taskContext;
        private readonly IMachineWideMutex machineWideMutex;
        private readonly AppVersion appVersion;
        private readonly IRelationalStore relationalStore;
        private readonly IExecuteCommand executeCommand;

        public AzureCloudServiceWorkerFactory(IAzureCommandFactory commandFactory, IOctopusFileSystem fileSystem, IBundledPackageStore calamari, IRelationalStore relationalStore, ILocalScriptRunner localScriptRunner, ITaskContext taskContext, IMachineWideMutex machineWideMutex, AppVersion appVersion, IExecuteCommand executeCommand)
        {
            this.commandFactory = commandFactory;
            this.fileSystem = fileSystem;
            this.calamari = calamari;
            this.relationalStore = relationalStore;
            this.localScriptRunner = localScriptRunner;
            this.taskContext = taskContext;
            this.machineWideMutex = machineWideMutex;
            this.appVersion = appVersion;
            this.executeCommand = executeCommand;
        }

        /// <summary>
        /// The account is loaded by the endpoint's AccountId. The loaded object is passed into the
        /// new AzureCloudService and kept there for the worker's lifetime, so the transaction is
        /// only needed while it is read.
        /// </summary>
        public AzureCloudServiceWorker CreateWorker(AzureCloudServiceEndpoint endpoint)
        {
            using (var tx = relationalStore.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "AzureCloudServiceWorkerFactory"))
            {
                var azureAccount = tx.Load<Core.Model.Environments.Accounts.AzureAccount>(endpoint.AccountId);
                var cloudService = new AzureCloudService(azureAccount, endpoint.CloudServiceName);
                return new AzureCloudServiceWorker(cloudService, commandFactory, localScriptRunner, calamari, fileSystem, taskContext, machineWideMutex, appVersion, executeCommand);
            }
        }
    }
}
