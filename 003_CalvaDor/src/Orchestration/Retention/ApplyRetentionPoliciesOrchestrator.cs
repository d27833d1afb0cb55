/*
 * Starts a retention run: loads every lifecycle and project, groups projects under the lifecycle
 * they reference, and dispatches one apply-policy command per lifecycle. All dispatched message
 * ids are tracked together as one supervised operation, and the run succeeds in the completion
 * callback registered in the constructor. If there are no groups, it succeeds at once. The actor
 * keeps no state of its own (NoState), so everything it needs is rebuilt from the store on each
 * start command.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Octopus.Platform.Deployment;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.Retention;
using Octopus.Platform.Documents.Model.Lifecycles;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using Pipefish;
using Pipefish.Supervision;
using Raven.Client;

namespace CalvaDor.Orchestration.Retention
{
    [Description("Retention Policy Check")]
    public class ApplyRetentionPoliciesOrchestrator :
        PersistentActor<NoState>,
        ICreatedBy<StartRetentionPolicyApplicationCommand>,
        IReceive<StartRetentionPolicyApplicationCommand>
    {
        readonly IDocumentStore store;
        /// <summary>
        /// Operation name shared by the completion callback configured in the constructor and by
        /// BeginOperation in Receive, so the two must stay identical.
        /// </summary>
        const string ApplyPolicies = "Apply Policies";
        readonly ISupervisedActivity supervised;

        public ApplyRetentionPoliciesOrchestrator(IDocumentStore store)
        {
            this.store = store;

            // The callback is wired up at construction, before any message arrives, so
            // ApplyPoliciesCompleted is in place when the ApplyPolicies operation completes.
            supervised = RegisterAspect(new SupervisedActivity(config =>
            {
                config
                    .Operation(ApplyPolicies).OnCompletion(ApplyPoliciesCompleted);
            }));
        }

        void ApplyPoliciesCompleted()
        {
            supervised.Activity.Verbose("All policies applied");
            supervised.Succeed();
        }

        public void Receive(StartRetentionPolicyApplicationCommand message)
        {
            supervised.Activity.Info("Loading retention policies...");
            var retentionPolicies = LoadRetentionPolicies();

            supervised.Activity.Info("Applying retention policies...");
            supervised.Activity.Info("Note that this task only applies Calvador-side retention policies for releases. Files on Tentacles will only be deleted when the retention policy is applied at the end of a deployment.");
            // Each lifecycle group becomes one command carrying that lifecycle's id and its
            // projects' ids, logged under its own child activity; for example, 5 projects across 2
            // lifecycles give 2 commands. The final ToList dispatches every command immediately so
            // the ids can be counted.
            var messageIds = retentionPolicies
                .Select(policy =>
                {
                    var childLogger = supervised.Activity.CreateChildFormat("Apply policy {0}", policy.Key.Name);

                    return new ApplyRetentionPolicyCommand(childLogger, policy.Key.Id, policy
                        .Select(p => p.Id)
                        .ToList());
                })
                .Select(cmd => Dispatch(cmd).Id)
                .ToList();

            // Empty when no project points at a loaded lifecycle, so nothing was dispatched and no
            // completion would follow; the run succeeds directly.
            if (messageIds.Count == 0)
            {
                supervised.SucceedWithInfo("There are no policies to apply");
            }
            else
            {
                supervised.BeginOperation(ApplyPolicies, messageIds);
            }
        }

        IEnumerable<IGrouping<Lifecycle, Project>> LoadRetentionPolicies()
        {
            using (var session = store.SafeOpenSession())
            {
                var lifecycles = session.Query<Lifecycle, LifecycleIndex>()
                    .WaitForAges()
                    .FetchAllUnsynchronized();

                var projects = session.Query<Project, ProjectSummaryIndex>()
                    .WaitForAges()
                    .FetchAllUnsynchronized();

                // Projects whose LifecycleId matches no lifecycle are dropped. FirstOrDefault
                // returns the same Lifecycle instance for equal ids, so those projects share a
                // group key. ToList materializes the result before the session is disposed.
                return projects
                    .Select(project => new { project, lifecycle = lifecycles.FirstOrDefault(g => g.Id == project.LifecycleId) })
                    .Where(a => a.lifecycle != null)
                    .GroupBy(a => a.lifecycle, a => a.project)
                    .ToList();
            }
        }
    }
}
