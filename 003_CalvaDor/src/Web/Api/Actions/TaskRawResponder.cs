/*
 * Serves a server task's complete activity log as a downloadable plain-text file.
 * ExecuteRegistered first calls LoadTaskAndRelatedIds, which loads the task and gathers the IDs of
 * entities tied to it inside one transaction. It then reads the full activity log and passes the
 * task, the logs and those IDs to TaskRawRenderer, which produces the text. The task's name
 * decides which argument type its stored arguments are cast to, and so which related IDs are
 * collected.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using NCrontab.Advanced.Extensions;
using Octopus.Core;
using Octopus.Core.Diagnostics;
using Octopus.Core.Logging;
using Octopus.Core.Model.Logging;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.ServerTaskController;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared;
using System.Net.WebSockets;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources.ServerManagement;
using CalvaDor.Orchestration.HttpRequests;
using CalvaDor.Orchestration.ServerTasks.AdHocScript;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.LetsEncrypt;
using CalvaDor.Orchestration.ServerTasks.Upgrade;
using CalvaDor.Orchestration.Telemetry;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Authentication;
using CalvaDor.Web.Infrastructure.Content;
using CalvaDor.Web.Infrastructure.Diagnostics;
using CalvaDor.Web.Infrastructure.Middleware;

namespace CalvaDor.Web.Api.Actions
{
    public class TaskRawResponder : CustomActionWithIdResponder<TaskRawResponder>
    {
        readonly IOctopusRelationalStore store;
        readonly ITaskDetailsReader detailsReader;
        readonly ServerTaskRegistrations serverTaskRegistrations;

        public TaskRawResponder(IOctopusRelationalStore store,
            ITaskDetailsReader detailsReader,
            ServerTaskRegistrations serverTaskRegistrations)
        {
            this.store = store;
            this.detailsReader = detailsReader;
            this.serverTaskRegistrations = serverTaskRegistrations;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        /// <summary>
        /// Built once per type and shared by every instance, this registration is the only response
        /// the action returns, always with status 200.
        /// </summary>
        static readonly StatusCodeRegistration rawRegistration = RegisterResponse(HttpStatusCode.OK);

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            var (serverTask, relatedIds) = LoadTaskAndRelatedIds(id);

            // Verbose entries are included and the per-node cap is set to int.MaxValue, so the
            // downloaded log is never cut short the way a capped view could be.
            var details = detailsReader.Read(serverTask, ResourceMapper, new ActivityLogOptions { IncludeVerbose = true, MaxEntriesPerNode = int.MaxValue });

            // The rendered text is sent as the body, and the client is asked to save it under the
            // task's Id followed by ".log.txt".
            return rawRegistration.ResponseAsText(this, TaskRawRenderer.Render(serverTask, details.ActivityLogs, relatedIds)).RequestFileToBeSavedAs(serverTask.Id + ".log.txt");
        }
        
        (ServerTask, IList<string>) LoadTaskAndRelatedIds(string id)
        {
            // The transaction is labelled with class and method name, and because of the using
            // declaration it stays open until the tuple is returned, so the Deployment load below
            // runs inside it.
            using var txn = store.BeginTransaction(info: nameof(TaskRawResponder) + "." + nameof(LoadTaskAndRelatedIds));
            var task = txn.LoadRequired<ServerTask>(id);
            var relatedIds = new List<string>();
            // Only the arguments are kept from the registration lookup; each case below casts them
            // to the type that matches its task name, and a task whose name has no case adds only
            // the common IDs appended after the switch.
            var taskDetails = serverTaskRegistrations.GetControllerAndArgumentsForTask(task).arguments;
            switch (task.Name)
            {
                case ServerTaskTypeNames.Health:
                    var healthCheck = (HealthCheckTaskArguments)taskDetails;
                    // Union removes duplicates among the machine, environment and worker-pool IDs;
                    // null or blank entries are left in for now and are removed at the end of the
                    // method.
                    relatedIds.AddRange(healthCheck.MachineIds.Union(new[] {healthCheck.EnvironmentId, healthCheck.WorkerPoolId}));
                    break;
                case ServerTaskTypeNames.Upgrade:
                    var upgrade = (UpgradeTaskArguments)taskDetails;
                    relatedIds.AddRange(upgrade.MachineIds.Union(new[] { upgrade.EnvironmentId, upgrade.WorkerPoolId }));
                    break;
                case "UpdateCalamari":
                    var calamariUpgrade = (UpdateCalamariTaskArguments)taskDetails;
                    relatedIds.AddRange(calamariUpgrade.MachineIds);
                    break;
                case ServerTaskTypeNames.Deploy:
                    var deploymentId = ((DeploymentTaskArguments)taskDetails).DeploymentId;
                    var deployment = txn.Load<Deployment>(deploymentId);
                    // Deploy tasks keep only a deployment ID in their arguments, so the deployment
                    // itself is loaded to reach its channel, release, tenant and project IDs.
                    relatedIds.AddRange(new[] {deploymentId, deployment.ChannelId, deployment.ReleaseId, deployment.TenantId, deployment.ProjectId});
                    break;
                case ServerTaskTypeNames.AdHocScript:
                    var script = (ScriptTaskArguments)taskDetails;
                    // Concat keeps duplicates here; they are dropped by the Distinct call at the
                    // end of the method.
                    relatedIds.AddRange(script.MachineIds
                            .Concat(script.TenantIds)
                            .Concat(script.WorkerIds)
                            .Concat(script.WorkerPoolIds)
                            .Concat(script.EnvironmentIds)
                            .Concat(new[] {script.ActionTemplateId}));
                    break;
                case "ConfigureLetsEncrypt":
                    var letsEncryptSetup = (ConfigureLetsEncryptTaskArguments)taskDetails;
                    relatedIds.Add(letsEncryptSetup.PausedTaskId);
                    break;
            }
            // Space, tenant, environment and project IDs are added for every task, whatever its
            // type.
            relatedIds.AddRange(new[] {task.SpaceId, task.TenantId, task.EnvironmentId, task.ProjectId});
            // Blank IDs are dropped and duplicates merged, with the first occurrence keeping its
            // place. For example, a health check with machine m1, environment e1 and no worker
            // pool, in space s1 and environment e1, gives [m1, e1, s1].
            return (task, relatedIds.Where(i => !i.IsNullOrWhiteSpace()).Distinct().ToList());
        }
    }
}
