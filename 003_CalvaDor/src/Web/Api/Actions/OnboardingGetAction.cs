/*
 * Answers a request for the onboarding checklist by running existence checks over the current
 * transaction and turning each result into a task's IsComplete flag. Several tasks take IsEnabled
 * from an earlier task's completion, so the checklist opens up step by step, for example machines
 * only after environments and releases only after the project steps are ready. Deployment
 * processes are loaded once and reused for two flags. The tasks are sent as JSON with a self link
 * to the onboarding route.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nevermore.Joins;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class OnboardingGetAction : CustomActionResponder<OnboardingGetAction>
    {
        private readonly Nevermore.IRelationalTransaction transaction;

        public OnboardingGetAction(Nevermore.IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        /// <summary>
        /// Each flag asks only whether at least one matching row exists, so it becomes true as soon
        /// as one environment, machine, account and so on is present.
        /// </summary>
        protected override Response Execute()
        {
            var completedEnvironments = transaction.Query<DeploymentEnvironment>().Any();
            var completedMachines = transaction.Query<Machine>().Any();
            // Only accounts whose AccountType column is 'AzureSubscription' count toward the Azure
            // account task; other account types leave it incomplete.
            var completedServicePrincipals = transaction.Query<Account>().Where("[AccountType] = 'AzureSubscription'").Any();
            var completedPackages = transaction.Query<IndexedPackage>().Any();
            // The feed with id 'feeds-builtin' is excluded, so this becomes true only when some
            // other feed exists.
            var completedFeeds = transaction.Query<Feed>().Where("[Id] <> 'feeds-builtin'").Any();
            // Disabled projects do not count, so a server holding only disabled projects shows
            // project creation as incomplete.
            var completedProjects = transaction.Query<Project>().Where("[IsDisabled] = 'false'").Any();
            // fetch with One Query to avoid making two trips to the DB. First fetch the deployment processes so we can reuse the results on the line
            // below where we iterate through the results and see if any have package actions which we know after deserializing the process.
            var processes = transaction.Query<DeploymentProcess>().Where("[JSON] LIKE '%Id%'").ToList();
            var completedStepsOnProjects = processes.Any();
            // True when at least one loaded process has a package action; this decides whether
            // packages or feeds are needed before releases open up.
            var completedStepsWithPackages = processes.Any(dp => dp.GetPackageActions().Count > 0);
            // Releases open up once environments, machines, an enabled project and a process with
            // steps all exist. Packages or feeds matter only when some step uses packages: with no
            // package steps, completedStepsWithPackages is false, so the middle clause is true
            // whatever completedPackages and completedFeeds are.
            var completedProjectSteps = completedEnvironments && completedMachines && (!completedStepsWithPackages || ((completedPackages || completedFeeds))) && completedProjects && completedStepsOnProjects;
            var completedReleases = transaction.Query<Release>().Any();
            // Deployments are joined to server tasks on TaskId = Id and only tasks in the Success
            // state are kept, so a failed or running deployment does not complete the last task.
            var completedDeploymentQuery = transaction.Query<Deployment>().InnerJoin(
                transaction.Query<ServerTask>().Where("State", Nevermore.SqlOperand.Equal, TaskState.Success)
            ).On("TaskId", JoinOperand.Equal, "Id");
            var completedDeployments = completedDeploymentQuery.Any();
            var model = new OnboardingResource
            {
                Tasks = new List<OnboardingTaskResource>
                {
                    // Infrastructure
                    new OnboardingTaskResource
                    {
                        // SortOrder is 0 for the first task in each category and 1 for tasks that
                        // depend on it; tasks may share a value, as AddedAzureAccount and
                        // CreatedMachine both use 1.
                        Name = "CreatedEnvironment", 
                        Category = "Infrastructure", 
                        IsEnabled = true, 
                        IsComplete = completedEnvironments,
                        SortOrder = 0
                    },
                    new OnboardingTaskResource
                    {
                        Name = "CreatedMachine", 
                        Category = "Infrastructure", 
                        IsEnabled = completedEnvironments,
                        IsComplete = completedMachines,
                        SortOrder = 1
                    },
                    new OnboardingTaskResource
                    {
                        Name = "AddedAzureAccount", 
                        Category = "Infrastructure",
                        IsEnabled = completedEnvironments,
                        IsComplete = completedServicePrincipals,
                        SortOrder = 1
                    },
                    // Packages
                    new OnboardingTaskResource
                    {
                        Name = "UploadedPackage",
                        Category = "Package",
                        IsEnabled = true,
                        IsComplete = completedPackages,
                        SortOrder = 0
                    },
                    new OnboardingTaskResource
                    {
                        Name = "AddedFeed",
                        Category = "Package",
                        IsEnabled = true,
                        IsComplete = completedFeeds,
                        SortOrder = 0
                    },
                    // Project
                    new OnboardingTaskResource
                    {
                        Name = "CreatedProject",
                        Category = "Project",
                        IsEnabled = true,
                        IsComplete = completedProjects,
                        SortOrder = 0
                    },
                    new OnboardingTaskResource
                    {
                        Name = "AddedProjectStep",
                        Category = "Project",
                        IsEnabled = completedProjects,
                        IsComplete = completedStepsOnProjects,
                        SortOrder = 1
                    },
                    // Deployments
                    new OnboardingTaskResource
                    {
                        Name = "CreatedRelease",
                        Category = "Deploy",
                        IsEnabled = completedProjectSteps,
                        IsComplete = completedReleases,
                        SortOrder = 0
                    },
                    new OnboardingTaskResource
                    {
                        Name = "DeployedRelease",
                        Category = "Deploy",
                        IsEnabled = completedReleases,
                        IsComplete = completedDeployments,
                        SortOrder = 1
                    }
                }
            };
            model.Links = LinkCollection.Self(new Href(WebRoutes.Api.UserOnboarding.Template));
            return Response.AsOctopusJson(model);
        }
    }
}
