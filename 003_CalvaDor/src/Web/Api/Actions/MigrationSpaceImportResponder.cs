/*
 * Queues a space-import migration as a server task instead of running it during the request. Only
 * administrators may call it, and the package id, package version and password must all be
 * present. The whole request is stored as the task's arguments, the task queue is woken, and the
 * request is echoed back with the new task id filled in.
 */
using System;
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
    public class MigrationSpaceImportResponder : CustomActionResponder<MigrationSpaceImportResponder>
    {
        private readonly IRelationalStore store;
        private readonly IBlockingThreadCoordinator blockingThreadCoordinator;

        public MigrationSpaceImportResponder(IRelationalStore store, IBlockingThreadCoordinator blockingThreadCoordinator)
        {
            this.store = store;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
        }

        protected override Response Execute()
        {
            // The administrator check runs before the body is bound.
            OctopusPrincipal.VerifyIsOctopusAdministrator();

            var import = Bind<SpaceImportResource>();

            // The checks run in order and the first missing field is reported. IsNullOrEmpty lets
            // whitespace-only values through.
            if (string.IsNullOrEmpty(import.PackageId))
            {
                return ErrorResponse.BadRequest($"Missing expected '{nameof(import.PackageId)}' parameter.");
            }

            if (string.IsNullOrEmpty(import.PackageVersion))
            {
                return ErrorResponse.BadRequest($"Missing expected '{nameof(import.PackageVersion)}' parameter.");
            }
            
            if (string.IsNullOrEmpty(import.Password))
            {
                return ErrorResponse.BadRequest($"Missing expected '{nameof(import.Password)}' parameter.");
            }

            string taskId;
            
            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Update, "MigrationSpaceImport"))
            {
                var task = new ServerTask("MigrationSpaceImport", $"Migration (space-import) for package: {import.PackageId}.{import.PackageVersion}", DateTimeOffset.UtcNow, null);

                task.SetArguments(new MigrationSpaceImportTaskArguments {MigrationResource = import});
                // Every import task gets the same tag, which groups them under one concurrency
                // key.
                task.ConcurrencyTag = "MigrationSpaceImport";

                transaction.Insert(task);
                transaction.Commit();
                
                // The id is read only after the insert has run.
                taskId = task.Id;
                
                // The queue is pulsed after the commit, so the task row is already saved when the
                // queue wakes.
                blockingThreadCoordinator.Pulse("ServerTaskQueue");
            }

            import.TaskId = taskId;
            
            // The reply is the bound request with TaskId set, not the task itself.
            return Response.AsOctopusJson(import);
        }
    }
}
