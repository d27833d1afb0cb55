/*
 * Collects the target roles a deployment needs. It loads the release, channel, environment,
 * process snapshot and optional tenant, keeps the enabled actions that apply to that scenario, and
 * gathers their target roles. For each deploy-release action it also adds, without duplicates, the
 * roles of the latest deployment found for the project that action names, recursing through that
 * deployment in the same way.
 */
using System.Linq;
using Nevermore;
using Nevermore.AST;
using CalvaDor.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Projects;
using Octopus.Core.Variables;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public static class DeploymentExtensions
    {
        public static ReferenceCollection GetRolesInvolvedInDeployment(this Core.Model.Projects.Deployment deployment, IRelationalTransaction transaction)
        {
            var release = transaction.LoadRequired<Release>(deployment.ReleaseId);
            var channel = transaction.Load<Channel>(release.ChannelId);
            var environment = transaction.LoadRequired<Core.Model.Environments.DeploymentEnvironment>(deployment.EnvironmentId);
            var deploymentProcess = transaction.LoadRequired<DeploymentProcess>(release.ProjectDeploymentProcessSnapshotId);
            // A null or empty TenantId gives a null tenant, which is passed to TenantTagTester as
            // is.
            var tenant = string.IsNullOrEmpty(deployment.TenantId) ? null : transaction.Load<Core.Model.Tenants.Tenant>(deployment.TenantId);
            var tenantTagTester = new TenantTagTester(tenant);

            // An action is kept only if it applies to this environment, channel and tenant tags
            // and is not in the deployment's skip list.
            var actionsToRun = deploymentProcess.AllEnabledActions.Where(x => x.AppliesToScenario(environment.Id, channel.Id, tenantTagTester, deployment.SkipActions?.ToArray())).ToList();
            var targetRoles = new ReferenceCollection(actionsToRun.SelectMany(x => deploymentProcess.GetTargetRoles(x.Id)));
            GetRolesInvolvedInChildDeployments(actionsToRun, targetRoles, transaction);

            return targetRoles;
        }

        static void GetRolesInvolvedInChildDeployments(System.Collections.Generic.IEnumerable<DeploymentAction> actionsToRun, ReferenceCollection targetRoles,
                                                       IRelationalTransaction transaction)
        {
            // Only actions whose type equals the deploy-release type name are followed; a null or
            // empty ActionType is filtered out first, so Equals is never called on null.
            var deployReleaseActions = actionsToRun.Where(a => !string.IsNullOrEmpty(a.ActionType) && a.ActionType.Equals(Core.Variables.SpecialVariables.Action.DeployRelease.ActionTypeName));
            foreach (var deployReleaseAction in deployReleaseActions)
            {
                var projectId = deployReleaseAction.Properties[Core.Variables.SpecialVariables.Action.DeployRelease.ProjectId];
                if (projectId.HasValue)
                {
                    // Joins the LatestSuccessfulDeployments view to the project with the
                    // referenced id, so the rows are that view's deployments for that one project.
                    var deployments = transaction
                                      .TableQuery<Core.Model.Projects.Deployment>().View("LatestSuccessfulDeployments")
                                      .InnerJoin(transaction.Query<Core.Model.Projects.Project>().Where("[Id] = @projectId").Parameter("projectId", projectId.Value).Subquery()).On("ProjectId", JoinOperand.Equal, "Id");

                    var latestDeploymentForProject = deployments.ToList().FirstOrDefault();
                    if (latestDeploymentForProject != null)
                    {
                        // We need to get the sensitive variables, so we cannot use the converter deserialization that is part of the query above
                        var latestDeploymentForProjectObject = transaction.Load<Core.Model.Projects.Deployment>(latestDeploymentForProject.Id);
                        // AddRangeUnique stops roles already collected from the parent process
                        // from appearing twice.
                        targetRoles.AddRangeUnique(latestDeploymentForProjectObject.GetRolesInvolvedInDeployment(transaction)); 
                    }
                }
            }
        }
    }
}
