/*
 * Gives every project that has no lifecycle one for its project group, using CreateLifecycles to
 * make sure that lifecycle exists. Projects are read through an index and changed in place on the
 * tracked documents. The changes are written together by a single SaveChanges at the end.
 */
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using CalvaDor.Storage.Initialization.Migrate;
using Raven.Client;

namespace CalvaDor.Storage.Initialization.BuiltIn
{
    public class LifecycleInitializer : IInitializeDocumentStore
    {
        private readonly ILog log = Log.Octopus();
        
        public void Initialize(IDocumentStore store)
        {
            using (var session = store.SafeOpenSession())
            {
                var projects = session.Query<Octopus.Platform.Documents.Model.Projects.Project, ProjectSummaryIndex>().WaitForAges().FetchAllUnsynchronized();
                var lifecycles = session.Query<Octopus.Platform.Documents.Model.Lifecycles.Lifecycle, LifecycleIndex>().WaitForAges().FetchAllUnsynchronized();
                var projectGroups = session.Query<Octopus.Platform.Documents.Model.Projects.ProjectGroup, ProjectGroupsIndex>().WaitForAges().FetchAllUnsynchronized();
                
                foreach (var project in projects)
                {
                    if (project.LifecycleId == null)
                    {
                        log.InfoFormat("Project '{0}' has no lifecycle; ensuring a lifecycle exists", project.Name);
                        
                        var group = session.Load<Octopus.Platform.Documents.Model.Projects.ProjectGroup>(project.ProjectGroupId);
                        // The lifecycle is tied to the project's group, not the project itself.
                        // The same session is passed in, so any documents it writes join the
                        // single save below.
                        var lifecycle = CreateLifecycles.EnsureLifecycleForProjectGroup(group, session);
                        project.LifecycleId = lifecycle.Id;
                    }
                }

                // This is called even when no project needed a lifecycle, in which case there is
                // nothing new to write.
                session.SaveChanges();
            }
        }
    }
}
