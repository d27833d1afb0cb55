/*
 * Checks whether a principal may create a server task in a space, with a separate path for bulk
 * deployments. A task named BulkDeployment has its arguments decoded to find its bulk deployment
 * record, and BulkDeploymentRestriction judges that record against DeploymentCreate. Every other
 * task falls through to the ordinary space task-create check this class extends.
 */
using Newtonsoft.Json;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects.BulkDeployment;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions;

/// <summary>
/// Declares DeploymentCreate, scoped by project, tenant and environment, as the permission this
/// restriction answers for.
/// </summary>
[ApplicableSpacePermissions(Permission.DeploymentCreate, PermissionScoping.Projects | PermissionScoping.Tenants | PermissionScoping.Environments)]
public class SpaceBulkDeploymentServerTaskCreateRestriction : SpaceTaskCreateRestriction
{
    /// <summary>
    /// Also handed to the base constructor; kept here so the override can decode the task's
    /// arguments.
    /// </summary>
    private readonly IServerTaskRegistrations serverTaskRegistrations;
    private readonly IReadOnlyDocumentStore<BulkDeployment, BulkDeploymentId> bulkDeploymentDocumentStore;

    public SpaceBulkDeploymentServerTaskCreateRestriction(
        IServerTaskRegistrations serverTaskRegistrations,
        IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
        IDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore,
        IReadOnlyDocumentStore<BulkDeployment, BulkDeploymentId> bulkDeploymentDocumentStore)
        : base(serverTaskRegistrations, deploymentTargetDocumentStore, deploymentEnvironmentDocumentStore)
    {
        this.serverTaskRegistrations = serverTaskRegistrations;
        this.bulkDeploymentDocumentStore = bulkDeploymentDocumentStore;
    }

    public override RestrictionResult CanCreate(ServerTask serverTask, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        // Exact, case-sensitive name match; any other name, including a differently cased one,
        // takes the base path.
        if (serverTask.Name == "BulkDeployment")
        {
            // Item2 of the registration lookup carries the task's arguments. The cast throws if a
            // task named BulkDeployment holds another argument type.
            var bulkDeploymentTaskArguments = (BulkDeploymentTaskArguments)serverTaskRegistrations.GetControllerAndArgumentsForTask(serverTask).Item2;
            var bulkDeploymentId = bulkDeploymentTaskArguments.BulkDeploymentId;
            // The record is read through AsSystemRunner; the principal's rights are then judged by
            // BulkDeploymentRestriction.
            var bulkDeployment = bulkDeploymentDocumentStore.AsSystemRunner().Get(bulkDeploymentId.ToBulkDeploymentId());
            return BulkDeploymentRestriction.GetRestrictionResultFor(bulkDeployment, principal, Permission.DeploymentCreate);
        }

        return base.CanCreate(serverTask, principal, queryExecutor);
    }
}
