/*
 * Deletes old releases for the projects assigned to one retention policy. Execute reads releases
 * page by page from the ReleasesByDate index, each page in its own unit-of-work session, and
 * ExpiryRules decides for each release from its assembly date and whether it has deployments.
 * Releases shown on the dashboard, which are collected once before paging, are kept, as are
 * releases of projects outside the message. A deleted release takes its deployments with it, and
 * the page offset moves only past kept releases so that none are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Core.Indexes;
using Octopus.Core.Model;
using Octopus.Core.Persistance;
using Octopus.Shared.Activities;
using Octopus.Shared.Time;
using Raven.Client;

namespace CalvaDor.Tasks.Retention
{
    public class ApplyRetentionPolicyActivity : Activity<ApplyRetentionPolicyActivity.Message>
    {
        /// <summary>
        /// Page size for reading releases, and the threshold for detecting the last page.
        /// </summary>
        const int BatchSize = 30;
        readonly IUnitOfWorkFactory unitOfWork;
        readonly IClock clock;

        public ApplyRetentionPolicyActivity(IUnitOfWorkFactory unitOfWork, IClock clock)
        {
            this.unitOfWork = unitOfWork;
            this.clock = clock;
        }

        public class Message : ActivityMessage
        {
            public RetentionPolicy Policy { get; set; }
            public IList<Project> Projects { get; set; }
        }

        public override Task Execute(Message message)
        {
            return StartNew(() =>
            {
                var policy = message.Policy;
                var projects = message.Projects;

                LogInformationAboutPolicy(message);
                // With both periods kept forever, ExpiryRules could never report an expiry, so the
                // whole scan is skipped.
                if (policy.UndeployedReleases.ShouldKeepForever && policy.DeployedReleases.ShouldKeepForever)
                {
                    Log.Debug("As this retention policy keeps all deployed and undeployed releases, it will be skipped.");
                    return;
                }

                var projectIds = projects.Select(p => p.Id).ToList();
                if (projectIds.Count == 0)
                {
                    Log.Debug("As no projects are assigned to this policy, it will be skipped.");
                    return;
                }

                // Read once, in its own session, before paging starts.
                var dashboard = GetReleasesOnDashboard();
                var expiryRules = new ExpiryRules(policy, clock.GetUtcTime());
                var offset = 0;
                var deleted = 0;

                bool itemsDeleted;

                do
                {
                    // Each pass starts by assuming more pages follow; only the partial-page check
                    // clears this, so the early return after 500 deletions keeps the loop going.
                    itemsDeleted = true;
                    EnsureNotCanceled();
                    unitOfWork.InSession(session =>
                    {
                        var deletedInBatch = 0;
                        foreach (var release in session.FindReleasesFromIndex(offset, BatchSize))
                        {
                            // Deployment ids of this release, grouped to remove duplicates;
                            // whether any exist picks the deployed or undeployed rule, and they
                            // are deleted along with the release.
                            var deploymentIds =
                                session.Query<DeploymentSummary.ReduceResult, Deployments_ByProjectReleaseEnvironment>()
                                    .Where(d => d.ReleaseId == release.ReleaseId)
                                    .GroupBy(d => d.DeploymentId)
                                    .Select(g => g.Key)
                                    .FetchAll();

                            if (!expiryRules.HasExpired(release, deploymentIds.Any()))
                            {
                                continue;
                            }

                            // Don't delete releases that are on the dashboard
                            if (dashboard.Contains(release.ReleaseId))
                            {
                                continue;
                            }

                            // The index query is not filtered by project, so releases of every
                            // project pass through here.
                            var project = projects.FirstOrDefault(p => p.Id == release.ProjectId);

                            // Ignore release if its project is not mentioned in the retention list
                            if (project == null)
                            {
                                continue;
                            }

                            Log.InfoFormat("Deleting release {0}, which is {1:n0} days old",
                                release.Assembled.ToString("yyyy-MM-dd"),
                                clock.GetUtcTime().Subtract(release.Assembled).TotalDays);

                            session.Delete(release.ReleaseId);

                            deploymentIds.ForEach(session.Delete);

                            deleted++;
                            deletedInBatch++;

                            // Every 500th deletion ends this session early without moving offset
                            // or clearing itemsDeleted, so the loop opens a fresh session and
                            // rereads from the same offset.
                            if (deleted%500 == 0)
                            {
                                Log.InfoFormat("{0:n0} releases were deleted so far", deleted);
                                return;
                            }
                        }

                        // A page shorter than BatchSize is taken as the last one, which ends the
                        // loop once this pass is done.
                        if (session.GetLastModifiedReduceResultsCount<ReleasesByDate.ReduceResult>() < BatchSize)
                            itemsDeleted = false;

                        // The offset advances only past the releases of the batch that were kept,
                        // as the deleted ones no longer occupy positions in the index.
                        offset += BatchSize - deletedInBatch;
                    });
                }
                while (itemsDeleted);

                Log.InfoFormat("{0:n0} releases were deleted", deleted);
            });
        }

        void LogInformationAboutPolicy(Message message)
        {
            Log.Info("Policy name: " + message.Policy.Name);
            Log.Info("Undeployed releases: " + message.Policy.UndeployedReleases);
            Log.Info("Deployed releases:   " + message.Policy.DeployedReleases);
            Log.Info("Projects covered:   ");
            foreach (var project in message.Projects.OrderBy(p => p.Name))
                Log.Info(" - " + project.Name);
        }

        DocumentReferenceCollection GetReleasesOnDashboard()
        {
            List<DeploymentsRecent.ReduceResult> results = null;
            unitOfWork.InSession(session =>
            {
                results = session.Query<DeploymentsRecent.ReduceResult, DeploymentsRecent>().AsProjection<DeploymentsRecent.ReduceResult>().FetchAll();
            });
            // The set holds the release id of each DeploymentsRecent result; Execute treats these
            // as the releases on the dashboard.
            return new DocumentReferenceCollection(results.Select(r => r.ReleaseId));
        }

        /// <summary>
        /// Turns the policy's two periods into cutoff dates fixed at construction, so every release
        /// in a run is judged against the same time.
        /// </summary>
        private class ExpiryRules
        {
            readonly RetentionPolicy policy;
            readonly DateTimeOffset deployedExpiresAfter;
            readonly DateTimeOffset undeployedExpiresAfter;

            public ExpiryRules(RetentionPolicy policy, DateTimeOffset now)
            {
                this.policy = policy;
                // Keeping Q days gives a cutoff of Q+1 days ago: with QuantityToKeep 30 and now at
                // noon on day 100, the cutoff is noon on day 69. Keep-forever uses MinValue, which
                // no assembly date precedes.
                deployedExpiresAfter = policy.DeployedReleases.ShouldKeepForever ? DateTimeOffset.MinValue : now.AddDays(-policy.DeployedReleases.QuantityToKeep - 1);
                undeployedExpiresAfter = policy.UndeployedReleases.ShouldKeepForever ? DateTimeOffset.MinValue : now.AddDays(-policy.UndeployedReleases.QuantityToKeep - 1);
                MaximumExpiry = deployedExpiresAfter > undeployedExpiresAfter ? deployedExpiresAfter : undeployedExpiresAfter;
            }

            public DateTimeOffset MaximumExpiry { get; private set; }

            public bool HasExpired(ReleasesByDate.ReduceResult release, bool hasDeployments)
            {
                var period = hasDeployments ? policy.DeployedReleases : policy.UndeployedReleases;

                if (period.ShouldKeepForever)
                    return false;

                // Only day-based periods are applied; any other unit never expires a release.
                if (period.Unit != RetentionUnit.Days)
                    return false;

                var policyExpiresAfter = hasDeployments ? deployedExpiresAfter : undeployedExpiresAfter;

                // Strictly earlier: a release assembled exactly at the cutoff is kept.
                return release.Assembled < policyExpiresAfter;
            }
        }
    }
}
