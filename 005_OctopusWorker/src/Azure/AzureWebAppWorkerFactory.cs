/*
 * Builds an AzureWebAppWorker for a given web app endpoint. The services a worker needs are
 * injected into the factory once and shared by every worker it makes. CreateWorker loads the
 * endpoint's Azure account from the relational store and combines it with the endpoint's app and
 * web-space names into a new AzureWebApp. It then hands that object and the stored services to a
 * new worker. Each call yields a fresh worker and AzureWebApp.
 */
using Octopus.Core.Model.Environments.Endpoints;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Shared.Versioning;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;
using Nevermore;

namespace Octopus.Worker.Azure
{
    public class AzureWebAppWorkerFactory
    {
        readonly IAzureCommandFactory commandFactory;
        readonly IOctopusFileSystem fileSystem;
        /// <summary>
        /// The bundled package store; the worker passes it on to the Azure Calamari precondition
        /// check.
        /// </summary>
        readonly IBundledPackageStore calamari;
        readonly IRelationalStore relationalStore;
        readonly ILocalScriptRunner localScriptRunner;
        readonly ITaskContext taskContext;
        readonly IMachineWideMutex machineWideMutex;
        readonly AppVersion appVersion;
        private readonly IExecuteCommand executeCommand;

        public AzureWebAppWorkerFactory(
            IAzureCommandFactory commandFactory,
            IOctopusFileSystem fileSystem,
            IBundledPackageStore calamari,
            IRelationalStore relationalStore,
            ILocalScriptRunner localScriptRunner,
            ITaskContext taskContext,
            IMachineWideMutex machineWideMutex,
            AppVersion appVersion,
            IExecuteCommand executeCommand
            )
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

        public AzureWebAppWorker CreateWorker(AzureWebAppEndpoint endpoint)
        {
            // A read transaction suffices because only the account is loaded. It is disposed when
            // the method returns, after the worker has been built from the loaded account.
            using (var tx = relationalStore.BeginTransaction(Nevermore.RetriableOperation.Read, "AzureWebAppWorkerFactory"))
            {
                var account = tx.Load<Core.Model.Environments.Accounts.AzureAccount>(endpoint.AccountId);

                return new AzureWebAppWorker(
                    new AzureWebApp(account, endpoint.WebAppName, endpoint.WebSpaceName), 
                    commandFactory, 
                    localScriptRunner,
                    calamari, 
                    fileSystem, 
                    taskContext,
                    machineWideMutex,
                    appVersion,
                    executeCommand);

            }
        }
    }
}
