/*
 * Queues a partial space export for a set of projects as a server task. The bound body must have a
 * non-empty Password and at least one project, and Password is checked first. In one transaction a
 * ServerTask carrying the resource as its arguments is inserted and committed. The ServerTaskQueue
 * is then pulsed, and the resource is returned with TaskId set so the caller can track the export.
 */
using System.Linq;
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
    public class MigrationPartialExportResponder : CustomActionResponder<MigrationPartialExportResponder>
    {
        private readonly IOctopusRelationalStore store;
        private readonly IBlockingThreadCoordinator blockingThreadCoordinator;

        public MigrationPartialExportResponder(
            IOctopusRelationalStore store,
            IBlockingThreadCoordinator blockingThreadCoordinator)
        {
            this.store = store;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
        }

        protected override Permission ActionLevelPermission => Permission.ConfigureServer;

        static readonly OctopusJsonRegistration<MigrationPartialExportResource> resourceResponse = RegisterReturnedResponse<MigrationPartialExportResource>(HttpStatusCode.OK);

        static readonly BadRequestRegistration missingPasswordRegistration = RegisterBadRequest("Missing expected 'Password' parameter.");
        
        static readonly BadRequestRegistration missingProjectsRegistration = RegisterBadRequest("Missing expected 'Projects' parameter.");

        static readonly BadRequestRegistration missingBodyRegistration = RegisterBadRequest("No request body was supplied.");

        protected override IResponseProvider ExecuteRegistered()
        {
            // Bind runs without model validation, so the required fields are checked by hand
            // below.
            var migrationResource = this.Bind<MigrationPartialExportResource>();
            if (migrationResource.None()) return missingBodyRegistration.Response();

            var resource = migrationResource.Value;
            
            if (string.IsNullOrEmpty(resource.Password)) return missingPasswordRegistration.Response();
            // Any() rejects an empty project list with its own message.
            if (!resource.Projects.Any()) return missingProjectsRegistration.Response();

            string serverTaskId;
            
            using (var transaction = store.BeginTransaction("MigrationPartialExport"))
            {
                // Project entries are joined with ", ": for example, projects A and B give
                // "Migration (space-partial-export) for projects: A, B".
                var description = $"Migration (space-partial-export) for projects: {string.Join(", ", resource.Projects)}";
                var serverTask = new ServerTask(null, "MigrationPartialExport", description, System.DateTimeOffset.UtcNow, null);
                
                serverTask.SetArguments(new MigrationPartialExportTaskArguments()
                {
                    MigrationResource = resource
                });
                // The tag is the same string as the task name, and all partial-export tasks share
                // it.
                serverTask.ConcurrencyTag = "MigrationPartialExport";
            
                transaction.Insert(serverTask);

                transaction.Commit();

                // The ID is read after Insert and Commit, once the task row has been written.
                serverTaskId = serverTask.Id;
                
                // The queue is pulsed after Commit, so a woken consumer can already see the
                // committed task.
                blockingThreadCoordinator.Pulse("ServerTaskQueue");
            }

            resource.TaskId = serverTaskId;

            return resourceResponse.ReturnOctopusJson(this, resource);
        }
    }
}
