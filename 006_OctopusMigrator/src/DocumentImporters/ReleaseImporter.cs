/*
 * Imports releases, matching them within their project by assembly time and version rather than by
 * id. Releases assembled before the context's oldest cutoff are skipped and counted. Conversion
 * remaps the project, channel and snapshot ids and picks or creates a channel when none is set. It
 * drops library variable set snapshots that cannot be remapped, and returns null to skip a release
 * that is left without a project or channel. When no stored release matches by key, the existing
 * item is looked up by project and version instead.
 */
using System;
using System.Linq;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared.Util;
using LibraryVariableSetSnapshot = Octopus.Core.Model.Projects.LibraryVariableSetSnapshot;

namespace Octopus.Migrator.DocumentImporters
{
    public class ReleaseImporter : ConventionBasedImporter<Release, ReleaseValidator>
    {
        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            var release = source.As<Release>();
            var ownerId = release.ProjectId;
            // For example, Assembled at 638000000000000000 UTC ticks with Version "1.2.3" gives
            // "638000000000000000_1.2.3". GetKeyForDestination builds the same form, so the two
            // keys can be compared.
            var key = MakeKey(release.Assembled.UtcTicks, release.Version);
            return new KeyAndOwner
            {
                Key = key,
                OwnerId = ownerId?.Value
            };
        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, Release destination)
        {

            return MakeKey(destination.Assembled.UtcTicks, destination.Version);
        }

        protected static string MakeKey(params object[] objects)
        {
            // String.Join turns null elements into empty strings, so a null version yields a key
            // ending in an underscore.
            return String.Join("_", objects);
        }

        public override bool Filter(ImportedDocument source, ImportContext context)
        {
            var release = source.As<Release>();
            // A release assembled exactly at the cutoff is kept; only strictly older releases are
            // skipped.
            if (context.Oldest > release.Assembled)
            {
                context.Result.Increment(ReplaceStatus.SkippedTooOld, "Release");
                return false;
            }

            return true;
        }

        protected override Release GetExistingItem(ImportedDocument document, ImportContext context, Identity identity)
        {
            var existing = base.GetExistingItem(document, context, identity);
            // Converts with no existing item only to learn the destination ProjectId and Version
            // for the fallback query. If f is null the release would be skipped, and no fallback
            // query runs. Any channel that AssignMissingChannel inserts is also inserted during
            // this call.
            var f = Convert(document, context, identity.DestinationId, null);
            if ((existing == null) && (f != null))
            {
                // The newest release with that project and version, ordered by Assembled, becomes
                // the existing item.
                existing = context.Transaction.Query<Release>().Where("[ProjectId] = @projectId AND [Version] = @version")
                    .Parameter("projectId", f.ProjectId)
                    .Parameter("version", f.Version)
                    .OrderByDescending("Assembled")
                    .First();
            }
            return existing;
        }

        protected override Release Convert(ImportedDocument source, ImportContext context, string id, Release existing)
        {
            var converted = base.Convert(source, context, id, existing);

            converted.ChangeProjectId(RemapOrLogWarning(context, converted.ProjectId, source.SourceId));
            converted.ChangeChannelId(RemapOrLogWarning(context, converted.ChannelId, source.SourceId));
            // Runs after the channel remap, so a channel is assigned only to releases whose
            // channel is still empty.
            AssignMissingChannel(converted, context);
            var mappedLibraryVariableSetSnapshots = converted.LibraryVariableSetSnapshots.Select(x => MapLibraryVariableSetSnapshot(context, x, source)).ToList();
            // Snapshots whose library variable set id or variable set snapshot id could not be
            // remapped are dropped rather than failing the whole release.
            converted.LibraryVariableSetSnapshots = mappedLibraryVariableSetSnapshots.Where(x => x != null).ToList();
            // A non-null remapped string is wrapped in a DeploymentProcessDatabaseId; otherwise
            // the snapshot id is cleared.
            converted.ChangeProjectDeploymentProcessSnapshotId(RemapOrLogWarning(context, converted.ProjectDeploymentProcessSnapshotId?.ToLegacyStringId(), source.SourceId) is { } snapshotId ? new DeploymentProcessDatabaseId(snapshotId) : null);
            converted.ProjectVariableSetSnapshotId = RemapOrLogWarning(context, converted.ProjectVariableSetSnapshotId, source.SourceId);

            var noProject = converted.ProjectId == null;
            var noChannel = converted.ChannelId == null;
            if (noProject || noChannel)
            {
                var missingDependeciesDescription = GetMissingDependeciesDescription(noProject, noChannel);
                Log.WarnFormat("  Skipping Release {0} because its dependencies were not satisfied. Missing {1}", source.SourceId, missingDependeciesDescription);
                return null;
            }

            // Keeping the stored Assembled time means GetKeyForDestination still produces the same
            // key for the updated release.
            if (existing != null)
            {
                converted.Assembled = existing.Assembled;
            }
            return converted;
        }

        private LibraryVariableSetSnapshot MapLibraryVariableSetSnapshot(ImportContext context, LibraryVariableSetSnapshot libraryVariableSetSnapshot, ImportedDocument source)
        {
            var libraryVariableSetId = RemapOrLogWarning(context, libraryVariableSetSnapshot.LibraryVariableSetId, source.SourceId);
            var variableSetSnapshotId = RemapOrLogWarning(context, libraryVariableSetSnapshot.VariableSetSnapshotId, source.SourceId);
            // Returns null when either remapped id is null or empty; Convert filters these out.
            if (string.IsNullOrEmpty(libraryVariableSetId) || string.IsNullOrEmpty(variableSetSnapshotId)) return null;
            
            return new LibraryVariableSetSnapshot(libraryVariableSetId, variableSetSnapshotId);
        }

        private static string GetMissingDependeciesDescription(bool missingProject, bool missingChannel)
        {
            if (missingProject && missingChannel)
                return "project and channel";
            if (missingProject)
                return "project";
            if (missingChannel)
                return "channel";
            return "snapshots";
        }

        private void AssignMissingChannel(Release release, ImportContext context)
        {
            // A channel id that is set and not blank is left alone.
            if (!string.IsNullOrWhiteSpace(release.ChannelId?.Value)) return;

            if (string.IsNullOrEmpty(release.ProjectId?.Value))
            {
                Log.WarnFormat("   Could not assign release {0} to a channel because the project id is {1}.", release.Id, release.ProjectId);
                return;
            }

            // Picks from the destination's channels for the project. With exactly one channel,
            // that channel is used. With several, the default channel is used; if none is flagged
            // default, no channel is assigned and Convert skips the release. With none, a new
            // default channel is inserted.
            var projectChannels = context.Transaction.Query<Channel>()
                .Where("[ProjectId] = @projectId")
                .Parameter("projectId", release.ProjectId).ToList();

            if (projectChannels.Count == 1)
            {
                var onlyChannel = projectChannels.Single();
                release.ChangeChannelId(onlyChannel.Id.ToChannelId());
                return;
            }

            if (projectChannels.Count > 1)
            {
                // SingleOrDefault throws if more than one channel is flagged default.
                var defaultChannel = projectChannels.SingleOrDefault(c => c.IsDefault);
                if (defaultChannel == null) return;

                release.ChangeChannelId(defaultChannel.Id.ToChannelId());
                return;
            }

            // The new channel is inserted in the current transaction, so later releases of the
            // same project find it through the query above.
            var channel = Channel.DefaultChannel(release.SpaceId, release.ProjectId, context.Transaction.AllocateId(typeof(Channel)).ToChannelId());
            context.Transaction.Insert(channel);
            release.ChangeChannelId(channel.Id.ToChannelId());
        }
    }
}
