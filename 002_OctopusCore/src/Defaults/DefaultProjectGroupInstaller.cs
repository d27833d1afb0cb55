/*
 * Ensures that the "Default" project group exists. It then assigns every project without a group
 * to it, all in one session that is saved once.
 */
using Octopus.Core.Model;
using Octopus.Core.Persistance;
using Raven.Client;

namespace Octopus.Core.Defaults
{
    public class DefaultProjectGroupInstaller : IInitializeDocumentStore
    {
        public void Initialize(IDocumentStore store)
        {
            using (var session = store.OpenSession())
            {
                var projectGroup = session.Load<ProjectGroup>(ProjectGroup.DefaultId);
                // The method does not return when the group already exists, because the backfill
                // of projects below still has to run.
                if (projectGroup == null)
                {
                    projectGroup = new ProjectGroup("Default");
                    session.Store(projectGroup, ProjectGroup.DefaultId);
                }

                var projects = session.Query<Project>().WaitForAges().FetchAll();

                // A ProjectGroupId that is null, empty or whitespace counts as missing. Edits to
                // loaded entities are tracked by the session, so SaveChanges persists them.
                foreach (var project in projects)
                {
                    if (string.IsNullOrWhiteSpace(project.ProjectGroupId))
                        project.ProjectGroupId = ProjectGroup.DefaultId;
                }

                session.SaveChanges();
            }
        }
    }
}
