/*
 * Decides whether a variable set needs a new frozen copy; if it does, the code creates and stores
 * one, and otherwise it returns the existing frozen copy. Each method swaps its store for one
 * running with all permissions, looks up frozen sets with the same owner, and compares the live
 * set against the chosen one using HasChangedSinceLastSnapshot. Project and library sets follow
 * identical steps. Process template sets first look for a snapshot of the exact template slug and
 * version, and only then fall back to the latest snapshot of that slug. New snapshots are added
 * through the elevated store and then read back from it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Diagnostics.OpenTelemetry;
using Serilog;

namespace Octopus.Core.Features.Variables;

public class VariableSnapshotSnapshotter : IVariableSnapshotSnapshotter
{
    IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesStore;
    IDocumentStore<LibraryVariables, VariableSetIdentifier> libraryVariablesStore;
    IDocumentStore<ProcessTemplateVariables, VariableSetIdentifier> processTemplateVariablesStore;
    readonly ILogger logger;

    public VariableSnapshotSnapshotter(
        IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesStore,
        IDocumentStore<LibraryVariables, VariableSetIdentifier> libraryVariablesStore,
        IDocumentStore<ProcessTemplateVariables, VariableSetIdentifier> processTemplateVariablesStore,
        ILogger logger)
    {
        this.projectVariablesStore = projectVariablesStore;
        this.libraryVariablesStore = libraryVariablesStore;
        this.processTemplateVariablesStore = processTemplateVariablesStore;
        this.logger = logger;
    }

    public async Task<ProjectVariables> SnapshotProjectVariableSetIfRequired(ProjectVariables variableSet, CancellationToken cancellationToken)
    {
        using var activity = ActivitySources.Default.StartActivity(nameof(SnapshotProjectVariableSetIfRequired), ActivityKind.Internal);

        activity?.SetTag("octopus.parameter.variable_set", variableSet.Id);
        logger.Debug("Snapshotting project variable set {VariableSetId} if required", variableSet.Id);
        var allPermissionsStore = projectVariablesStore
            .AsUserWithAllPermissions("Snapshotting a variable set requires system-level permissions");

        // Picks this owner's frozen set with the highest Version and breaks ties by latest
        // LastModified; for example, versions 3 and 5 give 5, and two version-5 sets give the
        // later-modified one.
        var existingSnapshot = allPermissionsStore
            .Query()
            .Where(v => v.OwnerId == variableSet.OwnerId)
            .Where(v => v.IsFrozen)
            .OrderByDescending(v => v.Version)
            .ThenByDescending(v => v.LastModified)
            .FirstOrDefault();

        activity?.SetTag("octopus.parameter.latest_existing_snapshot", existingSnapshot?.Id);
        logger.Debug("Latest snapshot for {VariableSetId} is {SnapshotId}", variableSet.Id, existingSnapshot?.Id);

        // A new snapshot is made when the owner has none yet or the live set differs from the
        // latest one; otherwise the existing frozen set is reused, so repeated calls without edits
        // store nothing new.
        if (existingSnapshot == null || variableSet.HasChangedSinceLastSnapshot(existingSnapshot))
        {
            // Snapshot must return the same concrete type; any other type ends the call with
            // InvalidOperationException before anything is stored.
            var newSnapshot = variableSet.Snapshot() as ProjectVariables;

            if (newSnapshot == null)
            {
                throw new InvalidOperationException("Snapshotting a project variable set should always return a project variable set");
            }

            await allPermissionsStore.Add(newSnapshot, cancellationToken);

            activity?.SetTag("octopus.parameter.snapshot", newSnapshot.Id);
            logger.Debug("Snapshotted project variable set {VariableSetId} as {SnapshotId}", variableSet.Id, newSnapshot.Id);

            // Returns the document as read back from the store after Add, not the in-memory
            // snapshot object.
            return await allPermissionsStore.GetAsync(newSnapshot.Id, cancellationToken);
        }

        activity?.SetTag("octopus.parameter.snapshot", existingSnapshot.Id);
        return existingSnapshot;
    }

    public async Task<LibraryVariables> SnapshotLibraryVariableSetIfRequired(LibraryVariables variableSet, CancellationToken cancellationToken)
    {
        using var activity = ActivitySources.Default.StartActivity(nameof(SnapshotLibraryVariableSetIfRequired), ActivityKind.Internal);
        activity?.SetTag("octopus.parameter.variable_set", variableSet.Id);

        logger.Debug("Snapshotting library variable set {VariableSetId} if required", variableSet.Id);
        var allPermissionsStore = libraryVariablesStore
            .AsUserWithAllPermissions("Snapshotting a variable set requires system-level permissions");

        // Same lookup as the project method: highest Version first, then latest LastModified,
        // among this owner's frozen sets.
        var existingSnapshot = allPermissionsStore
            .Query()
            .Where(v => v.OwnerId == variableSet.OwnerId)
            .Where(v => v.IsFrozen)
            .OrderByDescending(v => v.Version)
            .ThenByDescending(v => v.LastModified)
            .FirstOrDefault();

        activity?.SetTag("octopus.parameter.latest_existing_snapshot", existingSnapshot?.Id);
        logger.Debug("Latest snapshot for {VariableSetId} is {SnapshotId}", variableSet.Id, existingSnapshot?.Id);

        if (existingSnapshot == null || variableSet.HasChangedSinceLastSnapshot(existingSnapshot))
        {
            var newSnapshot = variableSet.Snapshot() as LibraryVariables;

            if (newSnapshot == null)
            {
                throw new InvalidOperationException("Snapshotting a library variable set should always return a library variable set");
            }

            await allPermissionsStore.Add(newSnapshot, cancellationToken);

            activity?.SetTag("octopus.parameter.snapshot", newSnapshot.Id);
            logger.Debug("Snapshotted library variable set {VariableSetId} as {SnapshotId}", variableSet.Id, newSnapshot.Id);

            return await allPermissionsStore.GetAsync(newSnapshot.Id, cancellationToken);
        }

        activity?.SetTag("octopus.parameter.snapshot", existingSnapshot.Id);
        return existingSnapshot;
    }

    public async Task<ProcessTemplateVariables> SnapshotProcessTemplateVariableSetIfRequired(ProcessTemplateVariables variableSet,
        CancellationToken cancellationToken)
    {
        var allPermissionsStore = processTemplateVariablesStore
            .AsUserWithAllPermissions("Snapshotting a variable set requires system-level permissions");

        // First looks for a frozen set matching owner, template slug and template version; no
        // ordering is applied, so the query's first match is used.
        var existingSnapshot = await allPermissionsStore
            .Query()
            .Where(v => v.OwnerId == variableSet.OwnerId)
            .Where(v => v.IsFrozen)
            .Where(v => v.ProcessTemplateSlug == variableSet.ProcessTemplateSlug)
            .Where(v => v.ProcessTemplateVersion == variableSet.ProcessTemplateVersion)
            .FirstOrDefaultAsync(cancellationToken);

        // When an exact version match exists, the fallback below is skipped: the match is reused
        // if unchanged, and otherwise a new snapshot is created.
        if (existingSnapshot != null)
        {
            if (variableSet.HasChangedSinceLastSnapshot(existingSnapshot))
            {
                return await CreateNewProcessTemplateVariableSnapshot(allPermissionsStore, variableSet, cancellationToken);
            }

            return existingSnapshot;
        }

        // With no match for this template version, the most recently modified frozen set for the
        // same slug, of any version, is compared instead; if it is unchanged it is returned even
        // though its ProcessTemplateVersion differs from the live set's.
        var latestExistingSnapshot = await allPermissionsStore
            .Query()
            .Where(v => v.OwnerId == variableSet.OwnerId)
            .Where(v => v.IsFrozen)
            .Where(v => v.ProcessTemplateSlug == variableSet.ProcessTemplateSlug)
            .OrderByDescending(v => v.LastModified)
            .FirstOrDefaultAsync(cancellationToken);

        if (latestExistingSnapshot == null || variableSet.HasChangedSinceLastSnapshot(latestExistingSnapshot))
        {
            return await CreateNewProcessTemplateVariableSnapshot(allPermissionsStore, variableSet, cancellationToken);
        }

        return latestExistingSnapshot;
    }

    /// <summary>
    /// Shared create step for process template sets, with the same type check, Add and read-back as
    /// the project and library methods.
    /// </summary>
    async Task<ProcessTemplateVariables> CreateNewProcessTemplateVariableSnapshot(IDocumentStore<ProcessTemplateVariables, VariableSetIdentifier> allPermissionsStore,
        ProcessTemplateVariables variableSet, CancellationToken cancellationToken)
    {
        var newSnapshot = variableSet.Snapshot() as ProcessTemplateVariables;

        if (newSnapshot == null)
        {
            throw new InvalidOperationException("Snapshotting a process template variable set should always return a process template variable set");
        }

        await allPermissionsStore.Add(newSnapshot, cancellationToken);

        return await allPermissionsStore.GetAsync(newSnapshot.Id, cancellationToken);
    }
}
