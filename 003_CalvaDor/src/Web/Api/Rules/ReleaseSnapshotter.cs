/*
 * Freezes a project's deployment process and variable sets for a release and records the snapshot
 * IDs on the release object, which this class changes in memory but does not write itself. Both
 * public methods go through GetOrCreateSnapshot, which reloads an ID the release already holds or
 * else loads the source and asks SnapshotIfRequired for one. That method reuses the newest frozen
 * document with the same owner unless the source has changed, and only then calls CreateSnapshot.
 * Each variable set snapshot is then passed once to EmbedScopeValuesIfRequired, which stores its
 * available scope values and prunes the snapshot. All loads and writes use the transaction, and
 * the store is only handed to the scope provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Rules
{
    /// <summary>
    /// Snapshot a Release's Project configuration.
    /// </summary>
    public class ReleaseSnapshotter
    {
        /// <summary>
        /// Used only to build the VariableScopesProvider when scope values are embedded.
        /// </summary>
        readonly IOctopusRelationalStore store;
        readonly IOctopusQueryExecutor transaction;
        readonly Release release;
        readonly Project project;
        /// <summary>
        /// Optional and null by default; passed through to the scope provider as it stands.
        /// </summary>
        readonly IOctopusPrincipalInternal octopusPrincipal;

        /// <summary>
        /// Creates a new <see cref="ReleaseSnapshotter"/>.
        /// </summary>
        /// <param name="store">Used for evaluating the available scope values.</param>
        /// <param name="transaction">Used for loading the release's <see cref="DeploymentProcess"/> and <see cref="VariableSet"/>s.</param>
        /// <param name="release">The release being snapshotted.</param>
        /// <param name="project">The project that the release belongs to.</param>
        public ReleaseSnapshotter(IOctopusRelationalStore store, IOctopusQueryExecutor transaction, Release release, Project project, IOctopusPrincipalInternal octopusPrincipal = null)
        {
            this.store = store;
            this.transaction = transaction;
            this.release = release;
            this.project = project;
            this.octopusPrincipal = octopusPrincipal;
        }

        /// <summary>
        /// Snapshot the project's <see cref="DeploymentProcess"/>, updating the <see cref="release"/>'s snapshot ID.
        /// </summary>
        /// <remarks>
        /// If the release already has a snapshot, a new one is not made.
        /// </remarks>
        public void SnapshotDeploymentProcess()
        {
            // When the release already holds a process snapshot ID, the callback is not invoked
            // and that snapshot is only reloaded.
            GetOrCreateSnapshot<DeploymentProcess>(release.ProjectDeploymentProcessSnapshotId,
                project.DeploymentProcessId,
                snapshot => release.ProjectDeploymentProcessSnapshotId = snapshot);
        }

        /// <summary>
        /// Snapshot the project's <see cref="VariableSet"/>, updating the <see cref="release"/>'s snapshot ID.
        /// </summary>
        /// <remarks>
        /// If the release already has a snapshot, a new one is not made.
        /// </remarks>
        public void SnapshotVariableSets()
        {
            // This local holds the project's variable set snapshot and hides the project field, so
            // the field is reached through this.project below.
            var project = GetOrCreateSnapshot<VariableSet>(release.ProjectVariableSetSnapshotId,
                this.project.VariableSetId,
                snapshot => release.ProjectVariableSetSnapshotId = snapshot);
            EmbedScopeValuesIfRequired(project);

            // Library sets come back in the order of IncludedLibraryVariableSetIds, which the
            // index pairing below relies on.
            var libraryVariableSets = transaction.LoadRequired<LibraryVariableSet>(this.project.IncludedLibraryVariableSetIds);
            var librarySnapshots = new List<LibraryVariableSetSnapshot>();
            for (var i = 0; i < libraryVariableSets.Length; i++)
            {
                var nextSet = libraryVariableSets[i];
                // Existing snapshots are matched by position and reused only when the library set
                // ID at that index agrees. For example, with included sets [A, B] and earlier
                // snapshots [A, C], A keeps its snapshot and B gets a fresh lookup.
                if (i < release.LibraryVariableSetSnapshots.Count)
                {
                    var nextSnapshot = release.LibraryVariableSetSnapshots[i];
                    if (nextSnapshot.LibraryVariableSetId == nextSet.Id)
                    {
                        string newSnapshotId = null;
                        // When the existing ID is present the callback never runs and
                        // newSnapshotId stays null, so the loaded snapshot's own Id is used
                        // instead.
                        var snapshot = GetOrCreateSnapshot<VariableSet>(nextSnapshot.VariableSetSnapshotId, nextSet.VariableSetId, s => newSnapshotId = s);
                        EmbedScopeValuesIfRequired(snapshot);
                        
                        var reusedSnapshot = new LibraryVariableSetSnapshot(nextSet.Id, newSnapshotId ?? snapshot.Id);
                        librarySnapshots.Add(reusedSnapshot);

                        continue;
                    }
                }

                string snapshotId = null;
                // Passing null forces the SnapshotIfRequired lookup, which can still return an
                // older frozen snapshot if the set is unchanged.
                var set = GetOrCreateSnapshot<VariableSet>(null, nextSet.VariableSetId, s => snapshotId = s);
                EmbedScopeValuesIfRequired(set);
                
                var newSnapshot = new LibraryVariableSetSnapshot(nextSet.Id, snapshotId ?? set.Id);
                librarySnapshots.Add(newSnapshot);
            }

            // Replaces the whole list, so snapshots for library sets that are no longer included
            // are dropped from the release.
            release.LibraryVariableSetSnapshots = librarySnapshots;
        }

        void EmbedScopeValuesIfRequired(VariableSet snapshot)
        {
            // Non-null definitions mean this snapshot was already processed, so reused snapshots
            // are not pruned or written a second time.
            if (snapshot.ScopeValueDefinitions != null)
                return;

            var provider = new VariableScopesProvider(store, transaction, snapshot, octopusPrincipal);
            var availableValues = provider.GetAvailableScopeValues();
            
            // The six scope fields are flattened into one list of (field, id, name) entries. A
            // variable is removed when any of its scope values has no matching ID for that field,
            // compared case-insensitively. For example, an Environment scope of ["Env-1", "Env-9"]
            // where only Env-1 is available removes the whole variable.
            snapshot.ScopeValueDefinitions = new[]
                {
                    GetScopeValueDefinitions(ScopeField.Action, availableValues.Actions),
                    GetScopeValueDefinitions(ScopeField.Environment, availableValues.Environments),
                    GetScopeValueDefinitions(ScopeField.Machine, availableValues.Machines),
                    GetScopeValueDefinitions(ScopeField.Role, availableValues.Roles),
                    GetScopeValueDefinitions(ScopeField.Channel, availableValues.Channels),
                    GetScopeValueDefinitions(ScopeField.TenantTag, availableValues.TenantTags),
                }
                .SelectMany(s => s)
                .ToList();

            // Remove any variables that were scoped to values that are no longer available
            snapshot.Variables.RemoveWhere(v => v.Scope.Any(s => s.Value.Any(sv => !snapshot.ScopeValueDefinitions.Any(d => d.Field == s.Key && d.Id.Equals(sv, StringComparison.OrdinalIgnoreCase)))));

            // Now take unused scope values out too
            snapshot.ScopeValueDefinitions.RemoveWhere(s => !snapshot.Variables.Any(v => v.Scope.ContainsKey(s.Field) && v.Scope[s.Field].Contains(s.Id, StringComparer.OrdinalIgnoreCase)));

            // Persists the embedded definitions and the pruned variables on the snapshot document.
            transaction.Update(snapshot);
        }

        IEnumerable<ScopeValueDefinition> GetScopeValueDefinitions(ScopeField field, IEnumerable<ReferenceDataItem> items)
        {
            return items
                .Select(i => new ScopeValueDefinition(field, i.Id, i.Name));
        }

        /// <summary>
        /// Only an empty or whitespace existing ID triggers the lookup, and assignSnapshotId is
        /// called only in that case. The return value is always the snapshot document loaded by ID,
        /// never the source.
        /// </summary>
        TSnapshotted GetOrCreateSnapshot<TSnapshotted>(string existingId, string sourceId, Action<string> assignSnapshotId) where TSnapshotted : class, IHaveSnapshots
        {
            if (string.IsNullOrWhiteSpace(existingId))
            {
                var source = transaction.LoadRequired<TSnapshotted>(sourceId);
                var newSnapshotId = SnapshotIfRequired<TSnapshotted>(source);

                assignSnapshotId(newSnapshotId);
                existingId = newSnapshotId;
            }

            return transaction.LoadRequired<TSnapshotted>(existingId);
        }

        string SnapshotIfRequired<TSnapshotted>(IHaveSnapshots snapshotted) where TSnapshotted : class, IHaveSnapshots
        {
            // Takes the frozen document with the highest Version that shares the source's OwnerId.
            var latest = transaction.Query<TSnapshotted>()
                .Where("[OwnerId] = @owner AND [IsFrozen] = 1")
                .Parameter("owner", snapshotted.OwnerId)
                .OrderByDescending("Version")
                .First();

            // A new snapshot is made when no frozen one was found or the source reports changes
            // since that one.
            if (latest == null || snapshotted.HasChangedSinceLastSnapshot(latest))
                return CreateSnapshot(snapshotted);

            return latest.Id;
        }

        string CreateSnapshot(IHaveSnapshots snapshotted)
        {
            // The source is written back after snapshotting, since Snapshot may change its state,
            // such as its version.
            var snapshot = snapshotted.Snapshot();
            transaction.Update(snapshotted);
            // The snapshot is inserted under the Id it already carries, which is the value
            // returned to callers.
            transaction.Insert(snapshot, snapshot.Id);
            return snapshot.Id;
        }
    }
}
