/*
 * Queues a space-import migration as a server task rather than running it during the request. The
 * bound body must carry PackageId, PackageVersion and Password. A ServerTask that holds the whole
 * resource as its arguments is inserted and committed, and then the server task queue is pulsed.
 * The resource is echoed back with TaskId set to the new task's ID, so the caller can follow the
 * task.
 */
using Nancy;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Migrations;
using CalvaDor.Orchestration;
using CalvaDor.Orchestration.ServerTasks.Migrations;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Nancy;

namespace CalvaDor.Web.Api.Actions
{
    public class MigrationImportResponder : CustomActionResponder<MigrationImportResponder>
    {
        private readonly IOctopusRelationalStore store;
        private readonly IBlockingThreadCoordinator blockingThreadCoordinator;

        public MigrationImportResponder(
            IOctopusRelationalStore store,
            IBlockingThreadCoordinator blockingThreadCoordinator)
        {
            this.store = store;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
        }

        protected override Permission ActionLevelPermission => Permission.ConfigureServer;

        static readonly OctopusJsonRegistration<MigrationImportResource> resourceResponse = RegisterReturnedResponse<MigrationImportResource>(HttpStatusCode.OK);

        static readonly BadRequestRegistration missingPackageIdRegistration = RegisterBadRequest("Missing expected 'PackageId' parameter.");
        
        static readonly BadRequestRegistration missingPackageVersionRegistration = RegisterBadRequest("Missing expected 'PackageVersion' parameter.");
        
        static readonly BadRequestRegistration missingPasswordRegistration = RegisterBadRequest("Missing expected 'Password' parameter.");

        static readonly BadRequestRegistration missingBodyRegistration = RegisterBadRequest("No request body was supplied.");

        protected override IResponseProvider ExecuteRegistered()
        {
            // Bind runs without model validation, so the required fields are checked by hand below
            // in a fixed order: PackageId, then PackageVersion, then Password. The first missing
            // field is the one reported, and null and empty strings are treated alike.
            var migrationResource = this.Bind<MigrationImportResource>();
            if (migrationResource.None()) return missingBodyRegistration.Response();

            var resource = migrationResource.Value;
            
            if (string.IsNullOrEmpty(resource.PackageId)) return missingPackageIdRegistration.Response();
            if (string.IsNullOrEmpty(resource.PackageVersion)) return missingPackageVersionRegistration.Response();
            if (string.IsNullOrEmpty(resource.Password)) return missingPasswordRegistration.Response();

            string serverTaskId;
            
            using (var transaction = store.BeginTransaction("MigrationImport"))
            {
                // The description joins ID and version with a dot: for example, PackageId Foo and
                // PackageVersion 1.2.0 give "Migration (space-import) for package: Foo.1.2.0."
                var serverTask = new ServerTask(null, "MigrationImport", $"Migration (space-import) for package: {resource.PackageId}.{resource.PackageVersion}", System.DateTimeOffset.UtcNow, null);
                serverTask.SetArguments(new MigrationImportTaskArguments()
                {
                    MigrationResource = resource
                });
                // The concurrency tag is the same string as the task name, and every import task
                // shares it.
                serverTask.ConcurrencyTag = "MigrationImport";
            
                transaction.Insert(serverTask);

                transaction.Commit();

                // The ID is read after Insert and Commit rather than when the task is constructed.
                serverTaskId = serverTask.Id;
                
                // Pulsing after Commit means anything waiting on ServerTaskQueue is woken only
                // once the task row has been committed.
                blockingThreadCoordinator.Pulse("ServerTaskQueue");
            }

            resource.TaskId = serverTaskId;

            return resourceResponse.ReturnOctopusJson(this, resource);
        }
    }
}
