/*
 * Queues a partial space export of chosen projects as a server task. Only administrators may call
 * it, and it needs a password and at least one project. The whole request is saved as the task's
 * arguments inside a named transaction. After the commit the server task queue is pulsed, and the
 * request is returned with the new task id.
 */
using System;
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources.Migrations;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Orchestration;
using CalvaDor.Orchestration.Migrations;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions
{
    public class MigrationSpacePartialExportResponder : CustomActionResponder<MigrationSpacePartialExportResponder>
    {
        private readonly IRelationalStore store;
        private readonly IBlockingThreadCoordinator blockingThreadCoordinator;

        public MigrationSpacePartialExportResponder(IRelationalStore store, IBlockingThreadCoordinator blockingThreadCoordinator)
        {
            this.store = store;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
        }

        protected override Response Execute()
        {
            // The administrator check runs before the body is bound.
            OctopusPrincipal.VerifyIsOctopusAdministrator();

            var export = Bind<SpacePartialExportResource>();

            // IsNullOrEmpty rejects a missing or empty password but accepts whitespace.
            if (string.IsNullOrEmpty(export.Password))
            {
                return ErrorResponse.BadRequest($"Missing expected '{nameof(export.Password)}' parameter.");
            }
            
            // An empty project list is rejected.
            if (!export.Projects.Any())
            {
                return ErrorResponse.BadRequest($"Missing expected '{nameof(export.Projects)}' parameter.");
            }

            string taskId;
            
            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Update, "MigrationSpacePartialExport"))
            {
                // The description joins the project entries with commas, for example "Migration
                // (space-partial-export) for projects: A, B".
                var task = new ServerTask("MigrationSpacePartialExport", $"Migration (space-partial-export) for projects: {string.Join(", ", export.Projects)}", DateTimeOffset.UtcNow, null);

                task.SetArguments(new MigrationSpacePartialExportTaskArguments {MigrationResource = export});
                // All partial-export tasks share this one tag, which groups them under a single
                // concurrency key.
                task.ConcurrencyTag = "MigrationSpacePartialExport";

                transaction.Insert(task);
                transaction.Commit();
                
                taskId = task.Id;
                
                // The pulse comes after the commit, so the queue can see the stored task.
                blockingThreadCoordinator.Pulse("ServerTaskQueue");
            }

            // The task id is read after the insert and copied onto the echoed request.
            export.TaskId = taskId;
            
            return Response.AsOctopusJson(export);
        }
    }
}
