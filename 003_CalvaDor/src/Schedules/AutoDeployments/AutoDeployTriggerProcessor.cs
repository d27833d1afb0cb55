/*
 * Runs auto-deploy trigger processing for a range of event ids across all spaces. ProcessEvents
 * opens one transaction, runs queries with all permissions over every space partition, and loads
 * enabled projects that have an enabled auto-deploy trigger. It then asks the machine finder for
 * targets that raised events in the id range and for targets whose events arrived while
 * deployments were in progress. It merges the two lists and returns early if there are no projects
 * or no machines. Otherwise it splits the work by the machines' space ids and, inside each space's
 * context, gives that space's projects and machines to an IAutoDeployTriggerDeploymentCreator.
 */
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Nevermore.AST;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;

namespace CalvaDor.Schedules.AutoDeployments
{
    public class AutoDeployTriggerProcessor : IProcessEvents
    {
        readonly IOctopusRelationalStore store;
        readonly ILogWithContext log;
        readonly IAutoDeployMachineFinder autoDeployMachineFinder;
        readonly ISpaceContextSwitcher spaceContextSwitcher;

        public AutoDeployTriggerProcessor(IOctopusRelationalStore store,
            ILogWithContext log,
            IAutoDeployMachineFinder autoDeployMachineFinder,
            ISpaceContextSwitcher spaceContextSwitcher)
        {
            this.store = store;
            this.log = log;
            this.autoDeployMachineFinder = autoDeployMachineFinder;
            this.spaceContextSwitcher = spaceContextSwitcher;
        }

        public void ProcessEvents(long? lastPassEventAutoId, long upToEventAutoId)
        {
            using (var tx = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "AutoDeployTriggerProcessor.ProcessEvents"))
            {
                // Builds an executor that sees every space partition with all permissions, because
                // the projects and machines read here can belong to any space.
                var systemExecutor = tx.AsUserWithAllPermissions().ForSpaceContext(SpacePartitionsDefinition.AllPartitions());

                var projects = GetProjectsThatHaveTriggers(systemExecutor);

                if (projects.None())
                    return;

                // A null result from either finder is replaced by an empty list, so the Concat,
                // Any and Count calls below never see null. The first finder receives
                // lastPassEventAutoId as given, which can be null, while the second receives 0 in
                // its place.
                var machinesThatTriggeredBetweenAutoIds = autoDeployMachineFinder.GetDeploymentTargetsThatHaveTriggeredBetweenAutoIds(systemExecutor, lastPassEventAutoId, upToEventAutoId) ?? new List<AutoDeployMachine>();
                var machinesThatTriggeredWhileDeploymentsInProgress = autoDeployMachineFinder.GetDeploymentTargetsThatTriggeredWhileDeploymentsInProgress(systemExecutor, lastPassEventAutoId ?? 0, upToEventAutoId) ?? new List<AutoDeployMachine>();
                // The two lists are concatenated without removing duplicates, so a machine
                // returned by both finders appears twice in the array passed on.
                var machines = machinesThatTriggeredBetweenAutoIds.Concat(machinesThatTriggeredWhileDeploymentsInProgress).ToArray();
                
                if (machines.None())
                    return;

                log.Verbose("Processing automatic deployments for triggers...");

                if (machinesThatTriggeredBetweenAutoIds.Any())
                {
                    log.Verbose("Including the " + Humanize.Plural("machine", machinesThatTriggeredBetweenAutoIds.Count) + " " + string.Join(", ", machinesThatTriggeredBetweenAutoIds.Select(m => m.DeploymentTarget.Name + " (" + m.DeploymentTarget.Id + ")")) + " because events were found since triggers were last processed.");
                }
                
                if (machinesThatTriggeredWhileDeploymentsInProgress.Any())
                {
                    log.Verbose("Including the " + Humanize.Plural("machine", machinesThatTriggeredWhileDeploymentsInProgress.Count) + " " + string.Join(", ", machinesThatTriggeredWhileDeploymentsInProgress.Select(m => m.DeploymentTarget.Name + " (" + m.DeploymentTarget.Id + ")")) + " because events were found while deployments were in progress.");
                }

                // We discussed solutions that involve queuing a separate job for each space, 
                // but it was decided that this adds a lot of complexity that we don't need yet. 
                // The simplest possible solution is to update this job to iterate through the spaces,
                // which is what we'll do here until we need to do something more complex. 
                // This means that if one space causes an error the others will all fail... but we 
                // think that the risk is acceptable. 
                // This could be changed in the future to restore more isolation. 
                var spaceIds = machines.Select(machine => machine.DeploymentTarget.SpaceId).Distinct().ToArray();
                // Example: triggered machines in spaces S1 and S2 give two passes. The S1 pass
                // gets only projects and machines whose SpaceId is S1, so a project in a space
                // with no triggered machine is never processed.
                foreach (var spaceId in spaceIds)
                {
                    // Each space's work goes through the switcher, which supplies the creator for
                    // that space. All passes run while the outer transaction above is still open.
                    spaceContextSwitcher.PerformInSpaceContext<IAutoDeployTriggerDeploymentCreator>(spaceId, creator =>
                    {
                        creator.ProcessEventsInSpace(projects
                            .Where(project => project.SpaceId == spaceId).ToArray(), machines.Where(machine =>
                                machine.DeploymentTarget.SpaceId == spaceId).ToArray());
                    });
                }
            }
        }

        static List<Project> GetProjectsThatHaveTriggers(IQueryExecutor queryExecutor)
        {
            var projects = queryExecutor
              .Query<Project>()
              .Where("[IsDisabled] = 0");

            var triggers = queryExecutor
              .Query<ProjectTrigger>()
              .Where("[IsDisabled] = 0 AND [TriggerType] = @triggerType")
              .Parameter("triggerType", TriggerTypes.AutoDeploy);

            // The inner join returns one row per matching enabled trigger, so a project with
            // several auto-deploy triggers can appear more than once in the returned list.
            return projects
              .InnerJoin(triggers.Subquery()).On(nameof(Project.Id), JoinOperand.Equal, nameof(ProjectTrigger.ProjectId))
              .ToList();
        }
    }
}
