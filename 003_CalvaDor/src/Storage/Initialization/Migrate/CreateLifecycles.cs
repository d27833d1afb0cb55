/*
 * Migration that brings lifecycles into an existing database. In one session it grants the
 * lifecycle preview permission to six built-in roles. It also makes sure each project group has a
 * lifecycle stored under an ID derived from the group's ID, and points each project that has no
 * lifecycle at its group's lifecycle. Nothing is written until the final SaveChanges.
 */
using Octopus.Platform.Documents.Model.Lifecycles;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Security.Permissions;
using Raven.Client;
using System.Linq;

namespace CalvaDor.Storage.Initialization.Migrate
{
    public class CreateLifecycles : Migration
    {
        /// <summary>
        /// The migrator runs pending migrations in ascending Priority and breaks ties by Key.
        /// </summary>
        public override int Priority { get { return 9; } }

        public override void Execute(IDocumentStore store)
        {
            using (var session = store.SafeOpenSession())
            {
                //for all built-in roles, add the permission 'Lifecycles: Preview'
                AssignPermissionToRole(session, "userroles-projectviewer", Permission.LifecyclePreview);
                AssignPermissionToRole(session, "userroles-projectinitiator", Permission.LifecyclePreview);
                AssignPermissionToRole(session, "userroles-projectdeployer", Permission.LifecyclePreview);
                AssignPermissionToRole(session, "userroles-projectlead", Permission.LifecyclePreview);
                AssignPermissionToRole(session, "userroles-projectcontributor", Permission.LifecyclePreview);
                AssignPermissionToRole(session, "userroles-environmentviewer", Permission.LifecyclePreview);

                //for all project groups, create a lifecycle called "name from the project group" limited to the environments defined on the project groups
                var projectGroups = session.Query<ProjectGroup, ProjectGroupsIndex>().FetchAllUnsynchronized();
                var projectSummaries = session.Query<Project, ProjectSummaryIndex>().FetchAllUnsynchronized();
                var lifecycles = session.Query<Lifecycle, LifecycleIndex>().FetchAllUnsynchronized();

                foreach (var projectGroup in projectGroups)
                {
                    EnsureLifecycleForProjectGroup(projectGroup, session);
                }

                //associate projects with the "name from the project group" lifecycle
                foreach (var project in projectSummaries.Where(project => string.IsNullOrWhiteSpace(project.LifecycleId)))
                {
                    // This uses the same ID derivation as EnsureLifecycleForProjectGroup, so the
                    // project points at its group's lifecycle; projects that already have a
                    // LifecycleId keep it.
                    project.LifecycleId = Lifecycle.GetIdFromProjectGroup(project.ProjectGroupId);
                }

                // The roles, projects and new lifecycles all belong to this session, so this one
                // call persists every change.
                session.SaveChanges();
            }
        }

        static void AssignPermissionToRole(IDocumentSession session, string roleId, params Permission[] permissions)
        {
            var role = session.LoadRequired<UserRole>(roleId);
            // Union drops duplicates, so a permission the role already holds is not added twice
            // when the migration is rerun.
            var newPermissions = role.GrantedPermissions.Union(permissions).ToArray();
            // newPermissions was materialized with ToArray first; a lazy Union would otherwise
            // read the list after Clear and yield only the added permissions.
            role.GrantedPermissions.Clear();
            role.GrantedPermissions.AddRange(newPermissions);
        }

        public static Lifecycle EnsureLifecycleForProjectGroup(ProjectGroup projectGroup, IDocumentSession session)
        {
            // The ID is a pure function of the group ID, so a second run finds the existing
            // lifecycle and returns it unchanged instead of duplicating it.
            var lifecycleId = Lifecycle.GetIdFromProjectGroup(projectGroup.Id);
            var existing = session.Load<Lifecycle>(lifecycleId);
            if (existing != null)
                return existing;

            // Example: the group "All Projects" gets a lifecycle named "Default Lifecycle"; a
            // group named "Web" gets one named "Web".
            var lifecycleName = projectGroup.Name == "All Projects" ? "Default Lifecycle" : projectGroup.Name;
            var lifecycle = new Lifecycle()
            {
                Name = lifecycleName,
                Phases =
                {
                    new Phase()
                    {
                        Name = "Limited environments"
                    }
                }
            };

            // A null or empty environment list gives a single phase renamed "Any environment" with
            // no targets; otherwise the phase keeps its "Limited environments" name and lists the
            // group's environments as optional targets.
            if (projectGroup.EnvironmentIds == null || projectGroup.EnvironmentIds.Count == 0)
                lifecycle.Phases[0].Name = "Any environment";
            else
                lifecycle.Phases[0].OptionalDeploymentTargets.ReplaceAll(projectGroup.EnvironmentIds);

            session.Store(lifecycle, lifecycleId);
            return lifecycle;
        }
    }
}
