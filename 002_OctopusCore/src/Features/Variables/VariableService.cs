/*
 * Assembles the project and library variables for either a runbook snapshot or a live project
 * reference, and drops any variable that the current caller's access checker vetoes. Each public
 * GetVariables call loads the project side first, then the library side, and returns them as a
 * pair. The snapshot path reads frozen variable sets by the snapshot ids on the runbook snapshot.
 * The project-reference path reads the live sets, adds the Git-stored set when the project keeps
 * its variables in Git, and appends template default values. Every loaded set passes through
 * FilterVariableSet, which uses the query executor's access checker and the lazily resolved space
 * partition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.LibraryVariableSets;
using Octopus.Core.Features.Projects;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities.Extensions;
using Octopus.Variables;

namespace Octopus.Core.Features.Variables;

public class VariableService : IVariableService
{
    readonly IOctopusQueryExecutor queryExecutor;
    readonly IDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;
    readonly IDocumentStore<LibraryVariables, VariableSetIdentifier> libraryVariablesDocumentStore;
    readonly IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore;
    /// <summary>
    /// Resolved only when FilterVariableSet first runs, so constructing the service does not need
    /// the partition; the elevated copy from AsUserWithAllPermissions shares this same Lazy
    /// instance.
    /// </summary>
    readonly Lazy<ISpecificSpacePartition> specificSpacePartition;

    public VariableService(
        IOctopusQueryExecutor queryExecutor,
        IDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
        IDocumentStore<LibraryVariables, VariableSetIdentifier> libraryVariablesDocumentStore,
        IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore,
        Lazy<ISpecificSpacePartition> specificSpacePartition)
    {
        this.queryExecutor = queryExecutor;
        this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
        this.libraryVariablesDocumentStore = libraryVariablesDocumentStore;
        this.projectVariablesDocumentStore = projectVariablesDocumentStore;
        this.specificSpacePartition = specificSpacePartition;
    }

    /// <summary>
    /// Builds a second service whose executor and three stores all run with full permissions, so
    /// filtering in that copy uses the elevated access checker; this instance is left unchanged.
    /// </summary>
    public IVariableService AsUserWithAllPermissions()
    {
        return new VariableService(queryExecutor.AsUserWithAllPermissions(),
            libraryVariableSetDocumentStore.AsUserWithAllPermissions(),
            libraryVariablesDocumentStore.AsUserWithAllPermissions(),
            projectVariablesDocumentStore.AsUserWithAllPermissions(),
            specificSpacePartition);
    }

    /// <summary>
    /// Runbook-snapshot variant: unlike the project-reference variant, neither side appends
    /// template default values.
    /// </summary>
    public async Task<(VariableCollection projectVariables, VariableCollection libraryVariables)> GetVariables(RunbookSnapshot runbookSnapshot, CancellationToken cancellationToken)
    {
        var projectVariables = await GetProjectVariables(runbookSnapshot, cancellationToken);
        var libraryVariables = await GetLibraryVariables(runbookSnapshot, cancellationToken);
        return (projectVariables, libraryVariables);
    }

    public async Task<(VariableCollection projectVariables, VariableCollection libraryVariables)> GetVariables(ProjectReference projectReference, CancellationToken cancellationToken)
    {
        var projectVariables = await GetProjectVariables(projectReference, cancellationToken);
        var libraryVariables = await GetLibraryVariables(projectReference.Project, cancellationToken);
        return (projectVariables, libraryVariables);
    }

    async Task<VariableCollection> GetProjectVariables(RunbookSnapshot runbookSnapshot, CancellationToken cancellationToken)
    {
        // Reads the frozen project set by the id recorded on the runbook snapshot, and filters it
        // against that set's own OwnerId.
        var projectVariableSet = await projectVariablesDocumentStore.GetAsync(new VariableSetDatabaseId(runbookSnapshot.ProjectVariableSetSnapshotId), cancellationToken);
        var projectVariables = projectVariableSet.Variables.ToVariableCollection();
        FilterVariableSet(projectVariables, projectVariableSet.OwnerId);
        return projectVariables;
    }

    async Task<VariableCollection> GetProjectVariables(ProjectReference projectReference, CancellationToken cancellationToken)
    {
        var project = projectReference.Project;
        var projectVariables = new VariableCollection();

        // Database-stored variables come first, then any Git-stored variables, then template
        // defaults; for example, two visible database variables, one visible Git variable and one
        // defaulted template give four entries in that order.
        var variableSet = await projectVariablesDocumentStore.GetAsync(projectReference.VariableSetDatabaseId, cancellationToken);
        var collection = variableSet.Variables.ToVariableCollection();
        FilterVariableSet(collection, variableSet.OwnerId);
        projectVariables.AddRange(collection);

        // Git variables are read only when persistence is Git, the conversion state says variables
        // live in Git, and the caller passed a GitProjectReference; a plain ProjectReference to
        // such a project gets database variables only.
        if (project.PersistenceSettings is GitPersistenceSettings { ConversionState.VariablesAreInGit: true } && projectReference is GitProjectReference gitProjectReference)
        {
            var gitVariableSet = await projectVariablesDocumentStore.GetAsync(gitProjectReference.VariableSetGitId, cancellationToken);
            var gitCollection = gitVariableSet.Variables.ToVariableCollection();
            FilterVariableSet(gitCollection, gitVariableSet.OwnerId);
            projectVariables.AddRange(gitCollection);
        }

        // Template defaults are appended without passing through FilterVariableSet.
        projectVariables.AddRange(AddTemplates(project));

        return projectVariables;
    }

    async Task<VariableCollection> GetLibraryVariables(RunbookSnapshot runbookSnapshot, CancellationToken cancellationToken)
    {
        var libraryVariables = new VariableCollection();
        var libraryVariableSetSnapshotIds = runbookSnapshot.LibraryVariableSetSnapshots.Select(s => s.VariableSetSnapshotId).ToList();

        // A snapshot that lists no library variable set snapshots returns an empty collection
        // without reading the store.
        if (!runbookSnapshot.LibraryVariableSetSnapshots.Any())
        {
            return libraryVariables;
        }

        foreach (var libraryVariableSetId in libraryVariableSetSnapshotIds)
        {
            var libraryVariableSetDatabaseId = new VariableSetDatabaseId(libraryVariableSetId);

            // Sets are fetched one at a time and each is filtered against its own OwnerId before
            // being appended, so the result keeps the snapshot list order.
            var libraryVariableSet = await libraryVariablesDocumentStore.GetAsync(libraryVariableSetDatabaseId, cancellationToken);
            var variableSet = libraryVariableSet.Variables.ToVariableCollection();
            FilterVariableSet(variableSet, libraryVariableSet.OwnerId);
            libraryVariables.AddRange(variableSet);
        }

        return libraryVariables;
    }

    async Task<VariableCollection> GetLibraryVariables(Project project, CancellationToken cancellationToken)
    {
        var libraryVariables = new VariableCollection();

        if (!project.IncludedLibraryVariableSetIds.Any())
        {
            return libraryVariables;
        }

        // Template defaults from every fetched library set are added before any set's stored
        // variables.
        var libraryVariableSets = await libraryVariableSetDocumentStore.TryGetManyAsync(project.IncludedLibraryVariableSetIds, cancellationToken);
        libraryVariables.AddRange(libraryVariableSets.SelectMany(AddTemplates));

        foreach (var libraryVariableSet in libraryVariableSets)
        {
            var variableSet = await libraryVariablesDocumentStore.GetByVariableSet(libraryVariableSet, cancellationToken);
            var libraryVariableSetCollection = variableSet.Variables.ToVariableCollection();
            FilterVariableSet(libraryVariableSetCollection, variableSet.OwnerId);
            libraryVariables.AddRange(libraryVariableSetCollection);
        }

        return libraryVariables;
    }

    void FilterVariableSet(VariableCollection variables, string ownerId)
    {
        // The checker comes from the executor, so an instance made by AsUserWithAllPermissions
        // checks with full permissions.
        var variableAccessChecker = queryExecutor.GetAccessChecker<RestrictableVariable>();
        var spacePartition = specificSpacePartition.Value;

        // Mutates the passed collection in place: each variable is wrapped with the owner id and
        // space partition, and it is removed when CanView reports a veto.
        variables.RemoveWhere(vr => variableAccessChecker.CanView(new RestrictableVariable(vr, ownerId, spacePartition)).IsVetoed);
    }

    /// <summary>
    /// Only templates that have a default produce a declaration, and it is marked sensitive when
    /// either the default value or the template itself is sensitive.
    /// </summary>
    static IEnumerable<VariableDeclaration> AddTemplates(IHaveTemplates owner)
    {
        return owner
            .Templates
            .Where(template => template.HasDefault)
            .Select(template => new VariableDeclaration(
                template.Name,
                template.DefaultValue.Value,
                template.DefaultValue.IsSensitive || template.IsSensitive(),
                null, null));
    }
}
