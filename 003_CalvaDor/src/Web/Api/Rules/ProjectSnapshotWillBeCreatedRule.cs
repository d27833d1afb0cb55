/*
 * Checks a release's project before the release is stored, then snapshots that project's
 * deployment process and variable sets onto the release. A blank project ID or a disabled project
 * vetoes the save and takes no snapshot. After snapshotting, the project itself is written back
 * through the injected transaction.
 */
using Nevermore;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.Rules
{
    public class ProjectSnapshotWillBeCreatedRule : PersistenceRule<Release, ReleaseResource>
    {
        public override string Description => "You must set the `ProjectId` field to a valid project. A snapshot of the deployment process and variables will be created.";

        public IOctopusRelationalTransaction Transaction { get; set; }
        public IOctopusRelationalStore Store { get; set; }

        protected override void AfterMapBeforeStore(Release release, ReleaseResource resource, ISpecialRuleContext context)
        {
            // This check runs before the load, so a blank ID returns a bad request instead of
            // attempting a load.
            if (string.IsNullOrWhiteSpace(release.ProjectId))
            {
                context.VetoResponse = ErrorResponse.BadRequest("No project ID was specified.");
                return;
            }

            var project = Transaction.LoadRequired<Project>(release.ProjectId);
            if (project == null) throw new ResourceNotFoundException("The project could not be loaded");
            // A disabled project stops here, before any snapshot is taken.
            if (project.IsDisabled)
            {
                context.VetoResponse = ErrorResponse.BadRequest("The project is disabled, so releases cannot be created");
                return;
            }

            // Create the snapshot
            var snapshotter = new ReleaseSnapshotter(Store, Transaction.AsUserWithAllPermissions(), release, project);
            // The snapshotter is given an all-permissions view of the transaction, and the process
            // is snapshotted before the variable sets.
            snapshotter.SnapshotDeploymentProcess();
            snapshotter.SnapshotVariableSets();
            // The project is written back after both snapshots, also with all permissions.
            Transaction.AsUserWithAllPermissions().Update(project);
        }
    }
}
