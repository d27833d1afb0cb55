/*
 * Builds one ApplyRetentionPolicyActivity message per retention policy and runs them all. Projects
 * are joined to their project group and the group to its retention policy, then grouped by that
 * policy. Projects whose group or policy cannot be found are dropped, so a policy with no
 * reachable project gets no message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Core;
using Octopus.Core.Model;
using Octopus.Core.Persistance;
using Octopus.Shared.Activities;

namespace CalvaDor.Tasks.Retention
{
    public class RetentionControllerActivity : Activity<RetentionControllerActivity.Message>
    {
        readonly IUnitOfWorkFactory unitOfWork;

        public RetentionControllerActivity(IUnitOfWorkFactory unitOfWork)
        {
            this.unitOfWork = unitOfWork;
        }

        public string Arguments { get; set; }    

        public class Message : StartControllerMessage
        {
        }

        public override async Task Execute(Message message)
        {
            Log.Info("Loading retention policies...");
            var toProcess = LoadRetentionPolicies();
            Log.Info("Applying retention policies...");
            // Each group becomes a message named after the policy, with its key as the policy and
            // its members as the projects; ToList enumerates the deferred query from
            // LoadRetentionPolicies here, after InSession has returned.
            var retentionToRun = toProcess.Select(policy => new ApplyRetentionPolicyActivity.Message
            {
                Name = "Apply policy: " + policy.Key.Name,
                Policy = policy.Key,
                Projects = policy.ToList()
            }).ToList();

            // Awaits the whole list handed to Runtime.Execute before this activity finishes.
            await Runtime.Execute(retentionToRun);
        }

        IEnumerable<IGrouping<RetentionPolicy, Project>> LoadRetentionPolicies()
        {
            IEnumerable<IGrouping<RetentionPolicy, Project>> results = null;

            unitOfWork.InSession(session =>
            {
                var projectGroups = session.Query<ProjectGroup>().WaitForAges().FetchAll();
                var projects = session.Query<Project>().WaitForAges().FetchAll();
                var retentionPolicies = session.Query<RetentionPolicy>().WaitForAges().FetchAll();

                // GroupBy keys on the RetentionPolicy object itself; every project with the same
                // policy id receives the same instance from retentionPolicies, so those projects
                // land in one group.
                results =
                    projects
                        .Select(project => new
                        {
                            project,
                            projectGroup = projectGroups.FirstOrDefault(g => g.Id == project.ProjectGroupId)
                        })
                        .Where(c => c.projectGroup != null)
                        .Select(c => new
                        {
                            c.project,
                            retention = retentionPolicies.FirstOrDefault(r => r.Id == c.projectGroup.RetentionPolicyId)
                        })
                        .Where(q => q.retention != null)
                        .GroupBy(
                            c => c.retention,
                            c => c.project);
            });

            return results;
        }
    }
}
