/*
 * Builds the onboarding checklist for the current space. Inside one transaction it runs existence
 * checks for environments, deployment targets, Azure accounts, uploaded packages, external feeds,
 * projects, deployment steps, releases and successful deployments. Each check becomes an
 * OnboardingTaskResource with an enabled flag and a complete flag. Both flags pass through the
 * shared activity cache, keyed by space id and task name, so a flag that is true once is never
 * queried again. Later tasks read the IsComplete of earlier ones, so they must be computed in the
 * order shown. The tasks are returned as JSON with a self link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.Web.Infrastructure.Api;
using Nevermore;
using Nevermore.AST;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Packages;
using Octopus.Core.Spaces;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.Actions.Onboarding
{
    public class OnboardingGetAction : CustomActionResponder<OnboardingGetAction>
    {
        /// <summary>
        /// Registers the 200 OK JSON response type for OnboardingResource once, when the type is
        /// first loaded.
        /// </summary>
        static readonly OctopusJsonRegistration<OnboardingResource> resourceResponse = Responder<CustomActionResponseDescriptor<OnboardingGetAction>>
            .RegisterReturnedResponse<OnboardingResource>(HttpStatusCode.OK);
        readonly IOctopusRelationalStore store;
        readonly UserOnboardingRoutes userOnboardingRoutes;
        readonly IOnboardingActivityCache cache;
        readonly ISpacePartition spacePartition;

        public OnboardingGetAction(IOctopusRelationalStore store,
                                   UserOnboardingRoutes userOnboardingRoutes,
                                   IOnboardingActivityCache cache,
                                   ISpacePartition spacePartition)
        {
            this.store = store;
            this.userOnboardingRoutes = userOnboardingRoutes;
            this.cache = cache;
            this.spacePartition = spacePartition;
        }

        // Retrieving status for tasks is read-only (from the db's perspective) and non-conflicting - allow any user to access it.
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            List<OnboardingTaskResource> tasks;
            OnboardingResource response;
            // Every query below runs inside this transaction, which is disposed before the
            // response object is built.
            using (var trans = store.BeginTransaction(RetriableOperation.Select | RetriableOperation.Delete, $"{nameof(OnboardingGetAction)}"))
            {
                // The queries run with all permissions, so the task status does not depend on what
                // the calling user can see.
                var qx = trans.AsUserWithAllPermissions();
               
                // Infrastructure tasks
                var hasCreatedEnvironment = CalculateTaskStatus("CreatedEnvironment", "Infrastructure",0, 
                    () => qx.Query<DeploymentEnvironment>().Any());
                // Enabled only once an environment exists; that flag is computed earlier, which is
                // why the order of these calls matters.
                var hasCreatedMachine = CalculateTaskStatus("CreatedMachine", "Infrastructure", 1,
                    () => hasCreatedEnvironment.IsComplete,
                    () => qx.Query<DeploymentTarget>().Any());
                // An Azure account counts if its type is either subscription or service principal.
                var hasAddedAzureAccount = CalculateTaskStatus("AddedAzureAccount", "Infrastructure", 1,
                    () => hasCreatedEnvironment.IsComplete, 
                    () => qx.Query<Account>()
                        .Where("[AccountType] = 'AzureSubscription' OR [AccountType] = 'AzureServicePrincipal'").Any());

                // Package tasks
                var hasUploadedPackage =
                    CalculateTaskStatus("UploadedPackage", "Package", 0,
                            () => qx.Query<IndexedPackage>().Any());
                // The built-in and project feed types are excluded, so only other feed types count
                // as an external feed.
                var hasAddedExternalFeed =
                    CalculateTaskStatus("AddedFeed", "Package", 0,
                            () =>
                                qx.Query<Core.Model.Feed.Feed>().Where($"[FeedType] != '{FeedType.BuiltIn}' AND [FeedType] != '{FeedType.OctopusProject}'").Any());

                // Deployment process tasks
                // This query checks all processes that are not snapshots, i.e. processes that are not frozen
                Func<IQueryBuilder<DeploymentProcess>> deploymentProcesses =
                    () => qx.Query<DeploymentProcess>()
                        .Where("IsFrozen = 0 AND [JSON] LIKE '%Id%'");

                // Project tasks
                var hasCreatedProject = CalculateTaskStatus("CreatedProject", "Project",0, 
                    () => qx.Query<Project>()
                        .Where("[IsDisabled] = 'false'").Any());
                // Calls the deploymentProcesses factory, so each use builds a fresh query rather
                // than reusing one.
                var hasAddedProjectStep = CalculateTaskStatus("AddedProjectStep", "Project", 1,
                    () => hasCreatedProject.IsComplete, 
                    () => deploymentProcesses().Any());

                // Release tasks
                // Either at least one deployment has taken place or the scenario is able to be setup successfully
                var hasCreateRelease = CalculateTaskStatus("CreatedRelease", "Deploy", 0,
                    () =>
                    {
                        // Any successful deployment is enough to enable this task, and the
                        // prerequisite checks below are skipped.
                        if (HasCompletedDeployments(qx))
                            return true;

                        // Loads every non-frozen process into memory so that their package actions
                        // can be inspected.
                        var dpList = deploymentProcesses().ToList();
                        var containsPackageStep = dpList.Any(dp => dp.GetPackageActions().Count > 0);
                        // Example: environment, machine, project and step are complete, and a
                        // process has a package step, but there is no uploaded package and no
                        // external feed, so the result is false. If no process has a package step,
                        // the package flags are ignored.
                        return hasCreatedEnvironment.IsComplete && hasCreatedMachine.IsComplete &&
                               hasCreatedProject.IsComplete &&
                               hasAddedProjectStep.IsComplete &&
                               // Feed vs Internal package repository
                               (!containsPackageStep || (hasUploadedPackage.IsComplete ||
                                                         hasAddedExternalFeed.IsComplete));
                    },
                    () => qx.Query<Release>().Any());
                    
                // Deployment tasks
                var hasDeployedRelease = CalculateTaskStatus("DeployedRelease", "Deploy", 1,
                    () => hasCreateRelease.IsComplete, HasCompletedDeploymentsFunc(qx));
                    
                // The task list is returned in this order.
                tasks = new List<OnboardingTaskResource>
                {
                    hasCreatedEnvironment,
                    hasCreatedMachine,
                    hasAddedAzureAccount,
                    // Package tasks
                    hasUploadedPackage, 
                    hasAddedExternalFeed,
                    // Project tasks
                    hasCreatedProject,
                    hasAddedProjectStep,
                    // Deploy tasks
                    hasCreateRelease,
                    hasDeployedRelease
                };
            }

            // Built after the transaction is disposed; it uses only the tasks already computed.
            response = new OnboardingResource
            {
                Tasks = tasks,
                Links = LinkCollection.Self(new Href(userOnboardingRoutes.Template))
            };

            return resourceResponse.ReturnOctopusJson(this, response);
        }

        /// <summary>
        /// Wraps the check as a delegate so it can be passed as the completion function.
        /// </summary>
        static Func<bool> HasCompletedDeploymentsFunc(IOctopusQueryExecutor qx) => () => HasCompletedDeployments(qx);

        static bool HasCompletedDeployments(IOctopusQueryExecutor qx)
        {
            var deploymentQuery = qx.Query<Deployment>();
            var serverTaskQuery = qx.Query<ServerTask>().Where("State", UnarySqlOperand.Like, TaskState.Success);

            // Joins each deployment's TaskId to the Id of a successful server task; any match
            // means at least one deployment succeeded.
            return deploymentQuery.InnerJoin(serverTaskQuery.Subquery()).On("TaskId", JoinOperand.Equal, "Id").Any();
        }

        /// <summary>
        /// Tasks without a prerequisite are always enabled.
        /// </summary>
        OnboardingTaskResource CalculateTaskStatus(string name, string category, int sortOrder, Func<bool> isCompleteFunc) =>
            CalculateTaskStatus(name, category, sortOrder, () => true, isCompleteFunc);

        OnboardingTaskResource CalculateTaskStatus(string name, string category, int sortOrder,
                                                   Func<bool> isEnabledFunc, Func<bool> isCompleteFunc)
        {
            var task = new OnboardingTaskResource
            {
                Name = name,
                Category = category,
                SortOrder = sortOrder
            };
            // Tasks are cached per space, so a system partition has no space id and is rejected
            // with SpecificSpacePartitionTypeException.
            var spaceId = spacePartition.Visit(x => x.Space.Id, _ => throw new SpecificSpacePartitionTypeException());
            // Once a flag is cached as true its function is not run again, while a false result is
            // recomputed on every request. Completion is evaluated even when the task is disabled.
            task.IsEnabled = cache.CacheWhenEnabled(spaceId, name, isEnabledFunc);
            task.IsComplete = cache.CacheWhenComplete(spaceId, name, isCompleteFunc);

            return task;
        }
    }
}
