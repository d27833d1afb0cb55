/*
 * Builds the variable collection used when creating a release for a channel or a runbook snapshot.
 * It gathers project, Git, templated-project, library, process-template and project-template
 * variables, along with the project group, space and user, and hands them to
 * VariableCollectionUtilities. Both public entry points call one private Load, which differs only
 * in whether a runbook or a channel is passed. Loaded documents are kept in instance lists, so
 * later calls on the same instance reuse them instead of querying again. When a snapshot is given,
 * its frozen ids take the place of the project's live variable set, library sets and template
 * version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.TinyTypes;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Features.Projects.Releases;

/// <summary>
/// Holds per-instance caches, so each instance keeps every document it has loaded for the whole of
/// its lifetime.
/// </summary>
public class ReleaseAndRunbookSnapshotCreationVariableLoader(
    SpecialVariableCollector specialVariableCollector,
    TagTesterFactory tagTesterFactory,
    IReadOnlyDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore,
    IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
    IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader) : IReleaseAndRunbookSnapshotCreationVariableLoader
{
     /// <summary>
     /// Nothing here removes entries from these caches, so a document loaded once is returned
     /// unchanged by later calls on this instance.
     /// </summary>
     readonly List<ProjectGroup> loadedGroups = new();
     readonly List<Space> loadedSpaces = new();
     readonly List<VariableSet> loadedVariableSets = new();
     readonly List<LibraryVariableSet> loadedLibraryVariableSets = new();
     readonly List<User> loadedUsers = new();

    public async Task<VariableCollection> LoadForProject(
        ProjectReference projectReference,
        Channel channel,
        IProcess process,
        IOctopusPrincipal? octopusPrincipal,
        IOctopusQueryExecutor queryExecutor,
        ISnapshot? snapshot,
        CancellationToken cancellationToken)
    {
        // Passing a null runbook sends Load down the release branch, which then relies on channel
        // and process being non-null.
        return await Load(projectReference, null, channel, process, octopusPrincipal, queryExecutor, snapshot, cancellationToken);
    }

    public async Task<VariableCollection> LoadForRunbook(ProjectReference projectReference,
        Runbook runbook,
        IProcess? process,
        IOctopusPrincipal? octopusPrincipal,
        IOctopusQueryExecutor queryExecutor,
        ISnapshot? snapshot,
        CancellationToken cancellationToken)
    {
        // A null channel together with the non-null runbook selects the runbook-snapshot branch in
        // Load.
        return await Load(projectReference, runbook, null, process, octopusPrincipal, queryExecutor, snapshot, cancellationToken);
    }

    /// <summary>
    /// The steps run in order: resolve the project group, space and project variable set, add Git
    /// and templated values, resolve library and process-template sets, load the template
    /// variables, resolve the user, then collect.
    /// </summary>
    async Task<VariableCollection> Load(ProjectReference projectReference,
        Runbook? runbook,
        Channel? channel,
        IProcess? process,
        IOctopusPrincipal? octopusPrincipal,
        IOctopusQueryExecutor queryExecutor,
        ISnapshot? snapshot = null,
        CancellationToken cancellationToken = default)
    {
        // Splits ids into cached and uncached by comparing string forms of Id, then fetches the
        // uncached ones in one system-runner query. For example, with ids [A, B] and only A
        // cached, it queries for B alone and returns A then B. Cached documents come first, not in
        // the order of ids.
        List<TDocument> Load<TDocument, TKey>(List<TDocument> loaded, IEnumerable<string> ids) where TDocument : class, IId<TKey>
        {
            var loadedAlready = loaded.Where(l => ids.Contains(l.Id.ToString())).ToList();
            // Except also drops duplicate ids, so a repeated id is requested at most once.
            var notLoaded = ids.Except(loadedAlready.Select(l => l.Id.ToString()).ToArray()).ToList();

            if (notLoaded.Any())
            {
                var newlyLoaded = queryExecutor.AsSystemRunner().LoadManyRequired<TDocument, TKey>(notLoaded.Select(x => x.ConvertToDatabaseKeyType<TKey>()));
                loaded.AddRange(newlyLoaded);
                loadedAlready.AddRange(newlyLoaded);
            }

            return loadedAlready;
        }

        // SingleOrDefault throws if the cache ever holds two documents whose ids render to the
        // same string.
        TDocument GetOrLoad<TDocument, TKey>(List<TDocument> loaded, string id) where TDocument : class, IId<TKey>
        {
            var loadedDoc = loaded.SingleOrDefault(l => l.Id.ToString() == id);
            if (loadedDoc == null)
            {
                loadedDoc = queryExecutor.AsSystemRunner().LoadRequired<TDocument, TKey>(id.ConvertToDatabaseKeyType<TKey>());
                loaded.Add(loadedDoc);
            }

            return loadedDoc;
        }

        // Returns an empty collection when neither the snapshot nor the project carries a
        // template. Otherwise it uses the snapshot's frozen version, or resolves the latest
        // version allowed by the upgrade constraint.
        async Task<ReadOnlyVariableCollection> LoadProjectTemplateVariables(CancellationToken ct)
        {
            if (!DoesProjectOrReleaseSnapshotContainATemplateVersion())
            {
                return new ReadOnlyVariableCollection();
            }

            var projectTemplateVersion =
                snapshot?.ProjectTemplateVersionId ?? await LatestProjectTemplateVersionResolvedByUpgradeConstraint(ct);

            return await projectTemplateSnapshotLoader.LoadVariables(projectTemplateVersion, projectReference.SpaceId, ct);
        }

        // Uses the same version choice as LoadProjectTemplateVariables, resolving the version
        // again rather than sharing it.
        async Task<ReadOnlyVariableCollection> LoadProjectTemplateParameterValues(CancellationToken ct)
        {
            if (!DoesProjectOrReleaseSnapshotContainATemplateVersion())
            {
                return new ReadOnlyVariableCollection();
            }

            var projectTemplateVersion =
                snapshot?.ProjectTemplateVersionId ?? await LatestProjectTemplateVersionResolvedByUpgradeConstraint(ct);

            return await projectTemplateSnapshotLoader.LoadProjectTemplateParameterValues(projectTemplateVersion, projectReference.SpaceId, ct);
        }

        // Pairs the project's template slug with the version number that the loader resolved, so a
        // version is only looked up when no snapshot pins one.
        async Task<ProjectTemplateVersionIdentifier> LatestProjectTemplateVersionResolvedByUpgradeConstraint(CancellationToken ct)
        {
            var projectTemplateVersion = await
                projectTemplateSnapshotLoader.LoadProjectTemplateVersionResolvedByUpgradeConstraint(projectReference, ct);

            return new ProjectTemplateVersionIdentifier(projectReference.ProjectTemplateSlug, projectTemplateVersion.Version);
        }

        bool DoesProjectOrReleaseSnapshotContainATemplateVersion()
        {
            // True if a snapshot pins a template version or the project names a non-empty template
            // slug.
            return snapshot?.ProjectTemplateVersionId != null || !string.IsNullOrEmpty(projectReference.ProjectTemplateSlug?.Value);
        }

        var project = projectReference.Project;
        var projectGroup = await GetProjectGroup(loadedGroups, project.ProjectGroupId, cancellationToken);
        var space = GetOrLoad<Space, string>(loadedSpaces, project.SpaceId.Value);
        // Takes the frozen project variable set id from whichever snapshot kind is passed, or null
        // when there is no snapshot.
        var variableSetSnapshotId = snapshot?.Match(r => r.ProjectVariableSetSnapshotId, s => s.FrozenProjectVariableSetId);
        // With no frozen id, the project's own live variable set is used.
        var variableSetId = variableSetSnapshotId.IsNullOrEmpty()
            ? VariableSet.GetIdStringForOwner<Project, string>(project)
            : variableSetSnapshotId;

        // If the lookup yields null, an empty project variable set for this space and project is
        // used instead.
        var variableSet = GetOrLoad<VariableSet, VariableSetIdentifier>(loadedVariableSets, variableSetId)
                          ?? ProjectVariables.CreateForDatabase(space.Id.ToSpaceId(), project.Id.ToProjectId());

        var clonedVariables = variableSet.Variables.ToVariableCollection();

        // Git-stored variables are added only for live loads; a frozen snapshot id already names
        // the set to use.
        if (projectVariablesDocumentStore != null && variableSetSnapshotId.IsNullOrEmpty())
        {
            if (projectReference is GitProjectReference { VariablesAreInGit: true } gitProjectReference)
            {
                var gitVariables = await projectVariablesDocumentStore
                    .AsUserWithAllPermissions()
                    .GetAsync(gitProjectReference.VariableSetGitId, cancellationToken);
                clonedVariables.AddRange(gitVariables.Variables);
            }
        }

        // Templated project parameter values are added only when there is no snapshot at all.
        if (snapshot == null && projectReference.Project.ProjectTemplateDetails != null)
        {
            var templateVariableCollection = await projectTemplateSnapshotLoader.LoadTemplatedProjectParameterValues(
                projectReference.Project.ProjectTemplateDetails.Slug,
                projectReference.Project.ProjectTemplateDetails.UpgradeConstraint,
                projectReference.SpaceId,
                projectReference.TemplatedProjectValuesId,
                cancellationToken);
            clonedVariables.AddRange(templateVariableCollection);
        }

        // A snapshot supplies library set snapshot ids directly. Otherwise the project's included
        // library variable sets are loaded and their VariableSetId values used.
        var libraryVariableSetIds = snapshot?.LibraryVariableSetSnapshots.Select(s => s.VariableSetSnapshotId).ToList() ??
                                    Load<LibraryVariableSet, string>(loadedLibraryVariableSets, project.IncludedLibraryVariableSetIds)
                                        .Select(s => s.VariableSetId);

        // Both id sources resolve through the same variable set cache used for the project set.
        var libraryVariableSets = Load<VariableSet, VariableSetIdentifier>(loadedVariableSets, libraryVariableSetIds);
        var libraryVariables = libraryVariableSets.SelectMany(s => s.Variables);

        // Process template variables come only from a snapshot; without one this stays empty.
        IEnumerable<VariableDeclaration> processTemplateVariables = snapshot == null
            ? Array.Empty<VariableDeclaration>()
            : Load<VariableSet, VariableSetIdentifier>(loadedVariableSets, snapshot.ProcessTemplateVariableSetSnapshotIds)
                .SelectMany(s => s.Variables);

        var projectTemplateVariables = await LoadProjectTemplateVariables(cancellationToken);
        var projectTemplateParameterValues = await LoadProjectTemplateParameterValues(cancellationToken);

        // A missing principal or the system user id maps to User.SystemUser without a database
        // lookup.
        var user = (octopusPrincipal == null || octopusPrincipal.Id == User.SystemUserId.Value) ? User.SystemUser : GetOrLoad<User, UserId>(loadedUsers, octopusPrincipal!.Id);

        VariableCollection variableCollection = null!;
        // Release collection needs a channel and process; the null-forgiving operators below rely
        // on LoadForProject having supplied them.
        if (runbook != null)
        {
            variableCollection = VariableCollectionUtilities.CollectVariablesForRunbookSnapshotCreation(
                project,
                runbook,
                process,
                projectGroup,
                space,
                clonedVariables,
                user,
                new VariableCollection(libraryVariables),
                new VariableCollection(processTemplateVariables),
                new VariableCollection(projectTemplateVariables),
                new VariableCollection(projectTemplateParameterValues),
                specialVariableCollector,
                tagTesterFactory
            );
        }
        else
        {
            variableCollection = VariableCollectionUtilities.CollectVariablesForReleaseCreation(
                channel!,
                project,
                process!,
                projectGroup,
                space,
                clonedVariables,
                user,
                new VariableCollection(libraryVariables),
                new VariableCollection(processTemplateVariables),
                new VariableCollection(projectTemplateVariables),
                new VariableCollection(projectTemplateParameterValues),
                specialVariableCollector,
                tagTesterFactory
            );
        }

        return variableCollection;
    }

    /// <summary>
    /// Checks the cache by exact Id first, and only on a miss fetches through the document store as
    /// system runner and adds the result to the cache.
    /// </summary>
    async Task<ProjectGroup> GetProjectGroup(ICollection<ProjectGroup> loadedProjectGroups, string id, CancellationToken cancellationToken)
    {
        var loadedProjectGroup = loadedProjectGroups.FirstOrDefault(x => x.Id == id);
        if (loadedProjectGroup != null)
        {
            return loadedProjectGroup;
        }

        var projectGroup = await projectGroupDocumentStore.AsSystemRunner().GetAsync(id, cancellationToken);
        loadedProjectGroups.Add(projectGroup);
        return projectGroup;
    }
}
