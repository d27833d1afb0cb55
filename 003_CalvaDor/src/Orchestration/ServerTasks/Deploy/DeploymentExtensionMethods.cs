/*
 * Collects the target roles a deployment's steps act on, including roles reached through steps
 * that deploy another project's release. GetRolesInvolvedInDeployment loads the release, channel,
 * environment, process snapshot, manifest variables and optional tenant, keeps the enabled actions
 * that apply to this deployment, and gathers their target roles. It then passes those actions and
 * the role collection to GetRolesInvolvedInChildDeployments, which adds to that same collection by
 * calling back into GetRolesInvolvedInDeployment for each child project's latest successful
 * deployment, so the two methods recurse down chains of release-deploying steps.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.TinyTypes;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public static class DeploymentExtensionMethods
    {
        public static async Task<ReferenceCollection> GetRolesInvolvedInDeployment(
            this Deployment deployment,
            IOctopusQueryExecutor queryExecutor,
            TagTesterFactory tagTesterFactory,
            CancellationToken cancellationToken)
        {
            var release = await queryExecutor.LoadRequiredAsync<Release, ReleaseId>(deployment.ReleaseId, cancellationToken);
            var channel = await queryExecutor.LoadAsync<Channel>(release.ChannelId.Value, cancellationToken);
            var environment = await queryExecutor.LoadRequiredAsync<StaticDeploymentEnvironment>(deployment.EnvironmentId.Value, cancellationToken);
            var deploymentProcess = await queryExecutor.LoadRequiredAsync<DeploymentProcess, DeploymentProcessIdentifier>(release.ProjectDeploymentProcessSnapshotId, cancellationToken);
            var manifestVariableSet = await queryExecutor.LoadAsync<Octopus.Core.Model.Variables.DeploymentVariables, Octopus.Core.Model.Variables.VariableSetIdentifier>(new Octopus.Core.Model.Variables.VariableSetDatabaseId(deployment.ManifestVariableSetId), cancellationToken);
            // A missing manifest variable set becomes an empty collection, so action filtering and
            // role resolution still run.
            var variables = manifestVariableSet?.Variables ?? ReadOnlyVariableCollection.Empty;
            var tenant = deployment.TenantId == null ? null : await queryExecutor.LoadAsync<Core.Model.Tenants.Tenant>(deployment.TenantId.Value, cancellationToken);
            // With no tenant on the deployment, the tag tester is built from an empty array.
            var tenantTagTester = await tagTesterFactory.TenantTagTesterForAsync(cancellationToken, new[] { tenant }.WhereNotNull().Select(TenantMapper.Map).ToArray());

            // An action contributes roles only if it applies to this environment, channel, tenant
            // tags and variables and is not among the deployment's skipped actions.
            var actionsToRun = deploymentProcess.GetAllResolvedEnabledActions()
                .Where(x => x.AppliesToScenarioForDeployments(environment, channel!, tenantTagTester, tagTesterFactory, variables, deployment.SkipActions?.ToArray()))
                .ToList();
            var targetRoles = new ReferenceCollection(actionsToRun.SelectMany(x => deploymentProcess.GetTargetRoles(x.Id, variables, tagTesterFactory)));

            // This call adds child roles to targetRoles in place, so it must complete before the
            // collection is returned.
            await GetRolesInvolvedInChildDeployments(actionsToRun, targetRoles, queryExecutor, tagTesterFactory, cancellationToken);

            return targetRoles;
        }

        static async Task GetRolesInvolvedInChildDeployments(
            IEnumerable<DeploymentAction> actionsToRun,
            ReferenceCollection targetRoles,
            IOctopusQueryExecutor queryExecutor,
            TagTesterFactory tagTesterFactory,
            CancellationToken cancellationToken)
        {
            // Only actions whose type equals the deploy-release action type can start child
            // deployments.
            var actionsThatHaveChildDeployments = actionsToRun.Where(a =>
                !string.IsNullOrEmpty(a.ActionType) && a.ActionType.Equals(SpecialVariables.Action.DeployRelease.ActionTypeName));
            foreach (var actionThatDeploysARelease in actionsThatHaveChildDeployments)
            {
                var projectId = actionThatDeploysARelease.Properties[SpecialVariables.Action.DeployRelease.ProjectId];
                // A deploy-release action with no project id property adds nothing.
                if (!projectId.HasValue)
                    continue;

                // Child roles come from the project's latest successful deployment; a project with
                // none is skipped.
                var latestSuccessfulChildDeployment = await DeploymentsQueryGenerator.GetLatestSuccessfulQuery(queryExecutor, new[] { projectId.Value })
                    .FirstOrDefaultAsync(cancellationToken);
                if (latestSuccessfulChildDeployment == null)
                    continue;

                var deploymentFromId = queryExecutor.Load<Deployment, DeploymentId>(latestSuccessfulChildDeployment.Id);

                // AddRangeUnique keeps each role once when several children share roles, and the
                // recursive call also follows the child's own deploy-release steps.
                targetRoles.AddRangeUnique(await GetRolesInvolvedInDeployment(deploymentFromId, queryExecutor, tagTesterFactory, cancellationToken));
            }
        }
    }
}
