/*
 * Turns auto-deploy trigger state within one space into deployments. ProcessEventsInSpace first
 * reads the latest successful deployments for enabled projects that have an enabled auto-deploy
 * trigger. It passes those deployments, the caller's projects and the triggered machines to
 * AutoDeployItemBuilder, which uses the injected filter to produce items. CreateDeployments then
 * gives each item that has both machines and a release to the deployment creator, and logs and
 * continues past any item whose creation throws.
 */
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Nevermore.AST;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Schedules.AutoDeployments
{
    public class AutoDeployTriggerDeploymentCreator : IAutoDeployTriggerDeploymentCreator
    {
        readonly ILogWithContext log;
        readonly IOctopusRelationalStore store;
        readonly IAutoDeployFilter autoDeployFilter;
        readonly IDeploymentCreator deploymentCreator;

        public AutoDeployTriggerDeploymentCreator(ILogWithContext log, IOctopusRelationalStore store, IAutoDeployFilter autoDeployFilter, IDeploymentCreator deploymentCreator)
        {
            this.log = log;
            this.store = store;
            this.autoDeployFilter = autoDeployFilter;
            this.deploymentCreator = deploymentCreator;
        }

        /// <summary>
        /// Expects the projects and machines to be already narrowed by the caller to the space
        /// whose context is active.
        /// </summary>
        public void ProcessEventsInSpace(IReadOnlyList<Project> projects, IReadOnlyList<AutoDeployMachine> machines)
        {
            var lastDeployedReleases = GetLastSuccessfulDeploymentsForProjectsThatHaveTriggers();
            
            var autoDeployItemBuilder = new AutoDeployItemBuilder(autoDeployFilter);
            var autoDeployItems = autoDeployItemBuilder
                .WithProjects(projects)
                .WithLatestSuccessfulDeployment(lastDeployedReleases)
                .WithMachines(machines)
                .Build();

            CreateDeployments(autoDeployItems);
        }

        private void CreateDeployments(IEnumerable<AutoDeployItem> autoDeployItems)
        {
            var deploymentsCreated = false;

            foreach (var autoDeployItem in autoDeployItems)
            {
                // Items with no machines, or with a null or empty release id, are skipped and do
                // not set the flag used for the log message below.
                if (autoDeployItem.Machines.Any() && !string.IsNullOrEmpty(autoDeployItem.ReleaseId))
                {
                    try
                    {
                        deploymentCreator.CreateDeployment(autoDeployItem);
                    }
                    catch (System.Exception ex)
                    {
                        // Catching here stops one failing item from halting the loop, so later
                        // items are still attempted; the failed item still sets the flag below.
                        log.Error(ex, "Auto-deploy failed processing an auto-deploy item.");
                    }
                    deploymentsCreated = true;
                }
            }

            if (!deploymentsCreated)
            {
                // We need to remember if *any* project needed an auto-deploy, so that we don't pollute the logs
                // telling the user "nothing to do!" constantly.
                log.Verbose("There is nothing to auto-deploy at this time.");
            }
        }

        IReadOnlyList<Deployment> GetLastSuccessfulDeploymentsForProjectsThatHaveTriggers()
        {
            // The transaction is disposed as the method returns, so the results are materialized
            // with ToList inside the block rather than returned as a lazy query.
            using (var tx = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "AutoDeployTriggerDeploymentCreator.GetLastSuccessfulDeploymentsForProjectsThatHaveTriggers"))
            {
                var query = tx.TableQuery<Deployment>()
                    .View("LatestSuccessfulDeployments");

                var projectTriggers = tx.Query<ProjectTrigger>()
                    .Where("[IsDisabled] = 0 AND [TriggerType] = @triggerType")
                    .Parameter("triggerType", TriggerTypes.AutoDeploy);

                var projects = tx.Query<Project>()
                    .Where("[IsDisabled] = 0");

                // The inner joins keep only deployments whose project is enabled and has an
                // enabled auto-deploy trigger. A project with two such triggers matches both, so
                // its deployment rows can appear twice.
                var deploymentsForMachines = query
                    .InnerJoin(projectTriggers.Subquery()).On(nameof(Deployment.ProjectId), JoinOperand.Equal, nameof(ProjectTrigger.ProjectId))
                    .InnerJoin(projects.Subquery()).On(nameof(Deployment.ProjectId), JoinOperand.Equal, nameof(Project.Id));

                return deploymentsForMachines.ToList();
            }
        }
    }
}
