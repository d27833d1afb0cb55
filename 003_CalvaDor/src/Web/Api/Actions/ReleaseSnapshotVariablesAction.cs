/*
 * Rebuilds the variable snapshot of an existing release. It loads the release and its project,
 * deletes the old project and library snapshot variable sets that no other release still uses, and
 * clears the release's references to them. It then records an update event, runs a fresh snapshot
 * with an all-permissions transaction and writes the release. Everything is committed in one
 * transaction before the release is returned as JSON.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nevermore;
using CommandParameterValues = Nevermore.CommandParameterValues;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Data;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class ReleaseSnapshotVariablesAction : CustomActionWithIdResponder<ReleaseSnapshotVariablesAction>
    {
        private static readonly OctopusJsonRegistration<ReleaseResource> releaseRegistration = RegisterReturnedResponse<ReleaseResource>(HttpStatusCode.OK);

        readonly IOctopusRelationalStore store;
        readonly IOctopusRelationalTransaction transaction;
        readonly IEventStore eventStore;
        readonly ISpacePartition spacePartition;

        public ReleaseSnapshotVariablesAction(IOctopusRelationalStore store, IOctopusRelationalTransaction transaction, IEventStore eventStore, ISpacePartition spacePartition)
        {
            this.store = store;
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.spacePartition = spacePartition;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // eg: http://localhost:63413/api/releases/releases-123/snapshot-variables

            var release = transaction.LoadRequired<Release>(id);
            // Load rather than LoadRequired, so a missing project is turned into this not-found
            // error naming the project id.
            var project = transaction.Load<Project>(release.ProjectId);

            if (project == null)
            {
                throw new ResourceNotFoundException(release.ProjectId);
            }

            // The old snapshot id is read before it is nulled on the next line. The release row in
            // the database still holds this id until the update, so the reference count checked
            // inside includes this release.
            RemoveOrphanedProjectVariableSnapshots(release.ProjectVariableSetSnapshotId);
            release.ProjectVariableSetSnapshotId = null;

            RemoveOrphanedLibraryVariableSnapshots(release.LibraryVariableSetSnapshots.Select(x => x.VariableSetSnapshotId));
            // note: LibraryVariableSets must be cleared out to get the 'static' legacy values removed.
            release.LibraryVariableSetSnapshots = new List<LibraryVariableSetSnapshot>();

            // The event is stored through a system runner on the same transaction, so it becomes
            // durable only together with the snapshot changes at the commit.
            eventStore.Store(transaction.AsSystemRunner(), Event.Build(EventCategory.Updated, spacePartition.GetSpaceId())
                .Append("Variable snapshot for release ")
                .AppendReference(release.Version, release.Id)
                .Append(" of ")
                .AppendReference(project.Name, project.Id)
                .Append(" updated."),
                release);

            // Snapshotting uses an all-permissions view of the transaction and works on the
            // release instance loaded above, whose snapshot references were just cleared.
            var snapshotter = new ReleaseSnapshotter(
                store,
                transaction.AsUserWithAllPermissions(),
                release,
                project,
                null);

            snapshotter.SnapshotVariableSets();

            // Writes the in-memory release, with whatever snapshot references it now holds, back
            // to the database.
            transaction.Update(release);

            // The deletions, the event and the release update all become durable here together.
            transaction.Commit();

            return releaseRegistration.ReturnOctopusJson(this, ResourceMapper.ConvertTo<ReleaseResource>(release, ResourceMapperMode.Database));
        }

        void RemoveOrphanedProjectVariableSnapshots(string releaseProjectVariableSetSnapshotId)
        {
            // When Releases are deleted variable snapshots are orphaned. We clean these up.
            // If I release R1 -> project Variable PV1 (which is shared) -> Also has LV1 (LibraryVariableSet owned by the project with env filtered value)
            // If I release R2 -> project Variable PV1 (also has LV1 with tenant filtered value)
            // If I delete R1 I should not delete PV1 and LV1 (library variable sets do not get cloned so no need to be careful above)

            var releasesPointingToVariableSet = transaction
                .Query<Release>()
                .Where("[ProjectVariableSetSnapshotId] = @releaseProjectVariableSetSnapshotId")
                .Parameter("releaseProjectVariableSetSnapshotId", releaseProjectVariableSetSnapshotId);


            // A count of 1 means only the release being re-snapshotted points at the set, so the
            // set is deleted. With R1 and R2 both pointing at PV1 the count is 2 and PV1 is kept.
            // A count of 0 also deletes.
            if (releasesPointingToVariableSet.Count() <= 1)
            {
                transaction.DeleteById<VariableSet>(releaseProjectVariableSetSnapshotId);
            }
        }

        void RemoveOrphanedLibraryVariableSnapshots(IEnumerable<string> librarySetIds)
        {
            foreach (var set in librarySetIds)
            {
                // Counts RelatedDocument rows that link a Release to this set id. As with project
                // sets, the current release is still counted, so at most one link means no other
                // release uses the set.
                if (transaction.ExecuteScalar<int>("SELECT COUNT (*) FROM [RelatedDocument] WHERE [RelatedDocumentId] = @setId AND [Table] = @releasesTable",
                                                             new CommandParameterValues { { "setId", set }, { "releasesTable", "Release" } }) <= 1)
                {
                    transaction.DeleteById<VariableSet>(set);
                }
            }
        }
    }
}
