/*
 * Sets up retention defaults in one session. It ensures a "keep everything" policy and a
 * configuration naming that policy as default. It then gives every project group without a policy
 * that same policy. All changes are committed by a single SaveChanges, so the three steps persist
 * together.
 */
using Octopus.Core.Model;
using Octopus.Core.Persistance;
using Raven.Client;

namespace Octopus.Core.Defaults
{
    public class DefaultRetentionPoliciesInstaller : IInitializeDocumentStore
    {
        public void Initialize(IDocumentStore store)
        {
            using (var session = store.OpenSession())
            {
                // The policy is ensured before anything points to its id. Since nothing is saved
                // until the end, a failure in any step leaves the store unchanged.
                EnsureDefaultRetentionPolicy(session);
                EnsureDefaultRetentionPolicyConfiguration(session);
                EnsureAllProjectsHaveRetentionPolicy(session);

                session.SaveChanges();
            }
        }

        /// <summary>
        /// Adds the configuration only when it is absent, so an admin's choice of default policy is
        /// never reset.
        /// </summary>
        static void EnsureDefaultRetentionPolicyConfiguration(IDocumentSession session)
        {
            var config = session.Load<RetentionPolicyConfiguration>(RetentionPolicyConfiguration.SingleId);
            if (config != null)
                return;

            config = new RetentionPolicyConfiguration();
            config.DefaultRetentionPolicyId = RetentionPolicy.KeepAllId;
            session.Store(config, RetentionPolicyConfiguration.SingleId);
        }

        /// <summary>
        /// Builds the fallback policy with all three retention periods set to keep forever, so
        /// applying it deletes nothing.
        /// </summary>
        static void EnsureDefaultRetentionPolicy(IDocumentSession session)
        {
            var retentionPolicy = session.Load<RetentionPolicy>(RetentionPolicy.KeepAllId);
            // An existing policy under KeepAllId is kept, including any edits made to its name or
            // periods.
            if (retentionPolicy != null) return;

            retentionPolicy = new RetentionPolicy();
            retentionPolicy.Name = "Keep everything, forever";
            retentionPolicy.TentacleDeployments = RetentionPeriod.KeepForever();
            retentionPolicy.UndeployedReleases = RetentionPeriod.KeepForever();
            retentionPolicy.DeployedReleases = RetentionPeriod.KeepForever();

            session.Store(retentionPolicy, RetentionPolicy.KeepAllId);
        }

        /// <summary>
        /// Despite its name, this assigns policies to project groups, not to projects.
        /// </summary>
        static void EnsureAllProjectsHaveRetentionPolicy(IDocumentSession session)
        {
            var projectGroups = session.Query<ProjectGroup>().FetchAll();

            foreach (var projectGroup in projectGroups)
            {
                // Only groups whose RetentionPolicyId is null, empty or whitespace get KeepAllId;
                // groups with a policy keep theirs.
                if (string.IsNullOrWhiteSpace(projectGroup.RetentionPolicyId))
                    projectGroup.RetentionPolicyId = RetentionPolicy.KeepAllId;
            }
        }
    }
}
