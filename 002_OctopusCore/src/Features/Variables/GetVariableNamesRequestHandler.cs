/*
 * Answers a variable-name lookup by gathering the special binding variable names and, when a
 * project is given, names from the project's deployment or runbook process, its process template
 * steps, library set and project templates, visible variable set entries and channel custom
 * fields, then merging, de-duplicating and sorting them. Handle starts from the special names and
 * calls GetProjectVariableNames, which resolves the project by id or slug, validates the git
 * reference against the project's persistence settings, builds one ProjectReference and passes it
 * to each helper. The library sets are loaded once and reused for both their templates and their
 * variable sets. The handler holds no mutable state of its own, only readonly injected stores and
 * services.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Spaces;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities.Extensions;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;
using Octopus.TinyTypes;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Core.Features.Variables.MessageContracts;

namespace Octopus.Core.Features.Variables;

public partial class GetVariableNamesRequestHandler
    : IHandleRequest<GetVariableNamesRequest, GetVariableNamesResponse>
{
    /// <summary>
    /// Used only to obtain the access checker that hides variables the caller may not view.
    /// </summary>
    readonly IOctopusQueryExecutor queryExecutor;
    readonly SpecialVariableCollector specialVariableCollector;
    readonly IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore;
    readonly IReadOnlyDocumentStore<Model.Variables.LibraryVariableSet, string> libraryVariableSetDocumentStore;
    readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
    readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;
    readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore;
    readonly IReadOnlyDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore;
    readonly IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;
    readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
    /// <summary>
    /// Lazy, and its Value is read only in GetVariableSetValues, so the partition is resolved only
    /// for requests that name a project.
    /// </summary>
    readonly Lazy<ISpecificSpacePartition> specificSpacePartition;
    readonly IProcessTemplateVersionLoader processTemplateVersionLoader;

    public GetVariableNamesRequestHandler(
        IOctopusQueryExecutor queryExecutor,
        SpecialVariableCollector specialVariableCollector,
        IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<Model.Variables.LibraryVariableSet, string> libraryVariableSetDocumentStore,
        IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
        IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore,
        IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore,
        IReadOnlyDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore,
        IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
        IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
        Lazy<ISpecificSpacePartition> specificSpacePartition, IProcessTemplateVersionLoader processTemplateVersionLoader)
    {
        this.queryExecutor = queryExecutor;
        this.specialVariableCollector = specialVariableCollector;
        this.projectDocumentStore = projectDocumentStore;
        this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
        this.runbookDocumentStore = runbookDocumentStore;
        this.runbookProcessDocumentStore = runbookProcessDocumentStore;
        this.currentDeploymentProcessDocumentStore = currentDeploymentProcessDocumentStore;
        this.projectVariablesDocumentStore = projectVariablesDocumentStore;
        this.variableSetDocumentStore = variableSetDocumentStore;
        this.channelDocumentStore = channelDocumentStore;
        this.specificSpacePartition = specificSpacePartition;
        this.processTemplateVersionLoader = processTemplateVersionLoader;
    }

    /// <summary>
    /// The project branch runs only for a non-blank project id; a null, empty or whitespace id
    /// returns just the special variable names.
    /// </summary>
    public async Task<GetVariableNamesResponse> Handle(GetVariableNamesRequest request, CancellationToken cancellationToken)
    {
        var projectId = request.Project;
        var runbookId = request.Runbook;
        var gitRef = request.GitRef;
        var projectEnvironmentsFilter = request.ProjectEnvironmentsFilter;

        // Collect names
        // using a list here because ordering matters
        var variableNames = specialVariableCollector.GetSpecialVariablesForBinding();

        // if project provided, get names for project, deployment/runbook process, and library sets
        if (!string.IsNullOrWhiteSpace(projectId))
        {
            // May throw EntityNotFoundException or DomainException, which propagate unchanged to
            // the caller.
            var variablesFromProject = await GetProjectVariableNames(projectId, runbookId, gitRef, projectEnvironmentsFilter, cancellationToken);
            variableNames.AddRange(variablesFromProject);
        }

        // distinct and order alphabetically by name, with special variables always at the bottom
        var resultVariableNames = variableNames
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n.StartsWith("Octopus.") ? 100 : 0)
            .ThenBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Example: "bar", "BAR", "Alpha" and one name with the tested prefix become "Alpha",
        // "bar", then the prefixed name; de-duplication keeps the first casing seen, so "BAR" is
        // dropped.
        return new GetVariableNamesResponse(resultVariableNames);
    }

    /// <summary>
    /// Validates the project and git reference first, then gathers names from every source; a
    /// project missing from the store throws before any other store is read.
    /// </summary>
    async Task<IEnumerable<string>> GetProjectVariableNames(string projectId, string? runbookId, GitUnknownRef? gitRef, string[] projectEnvironmentsFilter, CancellationToken cancellationToken)
    {
        // Find project
        var projects = await projectDocumentStore
            .WithFullTableCache()
            .Query()
            .ToListAsync(cancellationToken);

        // An id match wins over a slug match, so a project whose slug equals another project's id
        // cannot shadow that project.
        var project =
            projects.FirstOrDefault(p => p.Id == projectId)
            ??
            projects.FirstOrDefault(p => p.Slug == projectId);

        if (project == null)
        {
            throw new EntityNotFoundException()
                .WithEntityType<Model.Projects.Project>()
                .WithEntityId(projectId.ToProjectId());
        }

        // A git reference is rejected for any project whose persistence settings are not
        // git-based.
        if (project.PersistenceSettings is not GitPersistenceSettings && gitRef != null)
        {
            throw new DomainException($"Providing a GitRef is not compatible for Database projects");
        }

        // A git project with no conversion state skips this check.
        if (project.PersistenceSettings is GitPersistenceSettings { ConversionState: { } conversionState })
        {
            // Unknown Refs only work when a Runbook is stored in git AND the runbookId is NOT provided in the request
            if (!conversionState.RunbooksAreInGit && !string.IsNullOrWhiteSpace(runbookId) && gitRef != null)
            {
                throw new DomainException("Can not provide RunbookId and GitRef in the same request - Runbooks always use variables from the default branch");
            }
        }

        // Without a git reference, a git project resolves to its default branch; database projects
        // ignore the reference.
        var projectReference = GetProjectReference(project, gitRef);

        // Passed down to the process, template and action lookups.
        var specialVariables = specialVariableCollector.GetSpecialVariablesForBinding();
        var includedLibraryVariableSetIds = project.IncludedLibraryVariableSetIds;
        // Only library sets the project includes are read, and the two sets with these exact names
        // are left out.
        var librarySets = await libraryVariableSetDocumentStore
            .ApplyChecksToResultsOnly()
            .Query()
            .Where(x => x.Id != null && includedLibraryVariableSetIds.Contains(x.Id))
            .Where(lvs => lvs.Name != "Legacy Variable Mappings" && lvs.Name != "Octopus 1.6 Variable Mappings")
            .ToListAsync(cancellationToken);

        // The order here affects only which casing survives the case-insensitive Distinct in
        // Handle; the final list is re-sorted there.
        var names = new List<string>();
        names.AddRange(GetActionVariables(specialVariables));
        names.AddRange(await GetDeploymentOrRunbookProcessVariables(projectReference, runbookId, specialVariables, cancellationToken));
        names.AddRange(GetLibrarySetTemplates(librarySets));
        names.AddRange(GetProjectTemplates(project));
        names.AddRange(await GetVariableSetValues(projectEnvironmentsFilter, projectReference, librarySets, cancellationToken));
        names.AddRange(await GetReleaseCustomFieldVariables(projectReference, cancellationToken));

        return names;
    }

    async Task<IEnumerable<string>> GetReleaseCustomFieldVariables(ProjectReference projectReference, CancellationToken cancellationToken)
    {
        // Channels are matched by project id alone, so the git reference does not change the
        // result.
        var channels = await channelDocumentStore
            .Query()
            .Where(c => c.ProjectId == projectReference.Project.Id.ToProjectId())
            .ToListAsync(cancellationToken);

        // Example: two channels defining "Notes" and "notes" yield one field name, which
        // SpecialVariables.Release.CustomFields.Field turns into a variable name; the sequence is
        // lazy and is enumerated when the caller calls AddRange.
        var customFields = channels.SelectMany(c => c.CustomFieldDefinitions)
            .Select(f => f.FieldName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(SpecialVariables.Release.CustomFields.Field);

        return customFields;
    }

    /// <summary>
    /// A non-empty runbook id selects that runbook's process; otherwise the current deployment
    /// process at the project reference is used. Either way, template step names follow the
    /// process's own names.
    /// </summary>
    async Task<IEnumerable<string>> GetDeploymentOrRunbookProcessVariables(
        ProjectReference projectReference,
        string? runbookId,
        List<string> specialVariables,
        CancellationToken cancellationToken)
    {
        // If Runbook Id provided, find an return the variables for its runbook process, prepend with special variables
        if (!runbookId.IsNullOrEmpty())
        {
            RunbookProcess runbookProcess;
            // Runbooks stored in git are looked up through ids built from the project reference,
            // so they follow its git ref; otherwise plain database ids are used.
            if (projectReference.Project.PersistenceSettings.HasRunbooksInGit())
            {
                var runbook = await runbookDocumentStore.GetAsync(projectReference.RunbookId(runbookId), cancellationToken);
                runbookProcess = await runbookProcessDocumentStore.GetAsync(projectReference.RunbookProcessId(runbook.RunbookProcessId), cancellationToken);
            }
            else
            {
                var runbook = await runbookDocumentStore.GetAsync(new RunbookDatabaseId(runbookId), cancellationToken);
                runbookProcess = await runbookProcessDocumentStore.GetAsync(
                    new RunbookProcessDatabaseId(runbook.RunbookProcessId),
                    cancellationToken);
            }

            var processTemplateStepVariables = await GetProcessTemplateStepVariables(
                runbookProcess,
                projectReference.SpaceId,
                specialVariables,
                cancellationToken);

            return runbookProcess.GetVariableNames(specialVariables).Concat(
                processTemplateStepVariables
            );
        }

        // Read at the reference's DeploymentProcessId, which for git projects depends on the
        // branch chosen in GetProjectReference.
        var deploymentProcess = await GetCurrentDeploymentProcess(projectReference, cancellationToken);

        var templateStepVariables = await GetProcessTemplateStepVariables(
            deploymentProcess,
            projectReference.SpaceId,
            specialVariables,
            cancellationToken);

        return deploymentProcess.GetVariableNames(specialVariables).Concat(
            templateStepVariables);
    }

    /// <summary>
    /// Single throws when a template step has no loaded reference or more than one, so the loader
    /// must return exactly one reference per process template step.
    /// </summary>
    async Task<IEnumerable<string>> GetProcessTemplateStepVariables(
        IProcess process,
        SpaceId spaceId,
        List<string> specialVariables,
        CancellationToken cancellationToken)
    {
        var processTemplateStepReferences =
            await processTemplateVersionLoader.LoadProcessTemplateStepReferences(process, spaceId, cancellationToken);

        var processTemplateStepVariables = new List<string>();

        // Only steps marked as process template steps contribute, each with names produced for
        // that step's name.
        foreach (var step in process.GetV1Steps().Where(s => s.IsProcessTemplateStep()))
        {
            var processTemplate = processTemplateStepReferences
                .Single(p => p.ProcessTemplateStep.Id == step.Id)
                .ProcessTemplateVersion
                .ToProcessTemplate();

            processTemplateStepVariables.AddRange(
                processTemplate.GetVariableNamesForConsumer(specialVariables, step.Name));
        }

        return processTemplateStepVariables;
    }

    static ProjectReference GetProjectReference(Model.Projects.Project project, GitUnknownRef? unknownRef)
    {
        if (project.PersistenceSettings is not GitPersistenceSettings gitPersistenceSettings)
        {
            return new DatabaseProjectReference(project);
        }

        // Example: with no reference given, the default branch is used; with one, the request's
        // unknown reference is converted through ToGitRef.
        var gitRef = unknownRef == null ? gitPersistenceSettings.DefaultBranch : unknownRef.Value.ToGitRef();

        return new GitProjectReference(project, gitRef);
    }

    async Task<DeploymentProcess> GetCurrentDeploymentProcess(ProjectReference projectReference, CancellationToken cancellationToken)
    {
        return await currentDeploymentProcessDocumentStore.GetAsync(projectReference.DeploymentProcessId, cancellationToken);
    }

    static IEnumerable<string> GetActionVariables(List<string> specialVariables)
    {
        // Keeps only the special names that SpecialVariables.IsActionVariable accepts.
        return specialVariables.Where(SpecialVariables.IsActionVariable);
    }

    static IEnumerable<string> GetProjectTemplates(Model.Projects.Project project)
    {
        return project.Templates.Select(t => t.VariableName);
    }

    static IEnumerable<string> GetLibrarySetTemplates(List<Model.Variables.LibraryVariableSet> librarySets)
    {
        return librarySets.SelectMany(ls => ls.Templates.Select(t => t.VariableName));
    }

    /// <summary>
    /// Combines the project's git-stored variables, when present, with the library sets' and the
    /// project's database variable sets, then applies project scope, the environment filter and
    /// view permission before taking names.
    /// </summary>
    async Task<IEnumerable<string>> GetVariableSetValues(
        string[] projectEnvironmentsFilter,
        ProjectReference projectReference,
        List<Model.Variables.LibraryVariableSet> librarySets,
        CancellationToken cancellationToken)
    {
        var project = projectReference.Project;

        var variableSets = new List<VariableSet>();

        if (project.PersistenceSettings is GitPersistenceSettings { ConversionState: { } conversionState })
        {
            // Git-stored project variables are read only when the conversion state reports
            // variables in git and the reference is a git reference, which GetProjectReference
            // always produces for git-persisted projects.
            if (conversionState.VariablesAreInGit)
            {
                if (projectReference is GitProjectReference gitProjectReference)
                {
                    var projectVariables = await projectVariablesDocumentStore.GetAsync(gitProjectReference.VariableSetGitId, cancellationToken);
                    variableSets.Add(projectVariables);
                }
            }
        }

        // Requests one database id per library set plus the id derived from the project id, so the
        // project's database variable set is asked for even when its variables are in git.
        variableSets.AddRange(await variableSetDocumentStore.TryGetManyAsync(
            librarySets
                .Select(ls => new VariableSetDatabaseId(ls.VariableSetId))
                .Concat([VariableSetDatabaseId.DeriveFromProjectId(project.Id.ToProjectId())])
                .AsReadOnly(),
            cancellationToken));

        var variableAccessChecker = queryExecutor.GetAccessChecker<RestrictableVariable>();
        var spacePartition = specificSpacePartition.Value;

        // Example: a variable scoped to another project is dropped by the first filter; an
        // unscoped one that the caller may not view is dropped by the permission check.
        return variableSets
            .SelectMany(vs => vs.Variables
                // Filtering out variables that are not in scope of the current project is an incorrect way to determine which variables should be available in the UI
                .Where(variable =>
                    !variable.Scope.TryGetValue(ScopeField.Project, out var projectScopeValues) ||
                    projectScopeValues.Contains(project.Id))
                .Where(variable => MatchesProjectEnvironmentsFilter(variable, projectEnvironmentsFilter))
                .Where(variable =>
                    variableAccessChecker.CanView(new RestrictableVariable(variable, vs.OwnerId, spacePartition)).IsAllowed)
                .Select(v => v.Name));
    }

    /// <summary>
    /// An empty filter keeps every variable. Otherwise a variable scoped to environments is kept
    /// only when one of them is in the filter; a variable with no environment scope is kept.
    /// </summary>
    static bool MatchesProjectEnvironmentsFilter(VariableDeclaration variable, string[] projectEnvironmentsFilter)
    {
        if (projectEnvironmentsFilter.Length == 0)
            return true;

        if (!variable.Scope.TryGetValue(ScopeField.Environment, out var environmentScopeValues) || environmentScopeValues.Count == 0)
            return true;

        // Example: filter ["Env-1"] and a scope of ["env-1", "Env-2"] keeps the variable, since
        // ids are compared case-insensitively.
        return environmentScopeValues.Any(environmentId => projectEnvironmentsFilter.Contains(environmentId, StringComparer.OrdinalIgnoreCase));
    }
}
