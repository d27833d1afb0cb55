/*
 * Makes sure at least one project group exists, creating one named "All Projects" when the indexed
 * query finds none.
 */
using System.Linq;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using Raven.Client;

namespace CalvaDor.Storage.Initialization.BuiltIn
{
    public class ProjectGroupInitializer : IInitializeDocumentStore
    {
        private readonly ILog log = Log.Octopus();
        
        public void Initialize(IDocumentStore store)
        {
            using (var session = store.SafeOpenSession())
            {
                // Any existing group counts, whatever its name, so renaming the default does not
                // bring it back.
                ProjectGroup projectGroup = session.Query<ProjectGroup, ProjectGroupsIndex>().WaitForAges().FirstOrDefault();
                if (projectGroup == null)
                {
                    log.Info("Creating default project group");
                    projectGroup = new ProjectGroup("All Projects");
                    // No id is given here, so the store assigns one.
                    session.Store(projectGroup);
                    session.SaveChanges();
                }
            }
        }
    }
}
