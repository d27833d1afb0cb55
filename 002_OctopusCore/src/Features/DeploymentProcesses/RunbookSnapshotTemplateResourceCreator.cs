/*
 * Builds the template a runbook snapshot is created from. It fills in the ids, a default snapshot
 * name and a self link, then loads the runbook's project and all feeds. It picks a project
 * reference and loads the variables through it. Package templates come from the package creator
 * and git resources from the git resource creator. Unlike the release template, there is no last
 * release or channel, and package templates are returned as the creator gives them, without
 * grouping.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using Octopus.Core.Features.Variables;
using Octopus.Core.Routes;

namespace Octopus.Core.Features.DeploymentProcesses;

public class RunbookSnapshotTemplateResourceCreator
{
    private readonly IReadOnlyDocumentStore<Project, string> projectStore;
    private readonly IReadOnlyDocumentStore<Feed, string> feedStore;
    private readonly TemplatePackageCreator templatePackageCreator;
    private readonly TemplateGitResourceCreator templateGitResourceCreator;
    private readonly IOctopusPrincipalInternal octopusPrincipal;
    private readonly IVariableLoader variableLoader;

    public RunbookSnapshotTemplateResourceCreator(
        IReadOnlyDocumentStore<Project, string> projectStore,
        IReadOnlyDocumentStore<Feed, string> feedStore,
        TemplatePackageCreator templatePackageCreator,
        TemplateGitResourceCreator templateGitResourceCreator,
        IOctopusPrincipalInternal octopusPrincipal,
        IVariableLoader variableLoader)
    {
        this.projectStore = projectStore;
        this.feedStore = feedStore;
        this.templatePackageCreator = templatePackageCreator;
        this.templateGitResourceCreator = templateGitResourceCreator;
        this.octopusPrincipal = octopusPrincipal;
        this.variableLoader = variableLoader;
    }

    public async Task<RunbookSnapshotTemplateResource> Create(Runbook runbook,
        RunbookProcess runbookProcess,
        CancellationToken cancellationToken)
    {
        var result = new RunbookSnapshotTemplateResource
        {
            NextNameIncrement = RunbookSnapshot.GetDefaultName(),
            RunbookProcessId = runbookProcess.Id.ToLegacyStringId(),
            RunbookId = runbook.Id.ToLegacyStringId(),
            Links = LinkCollection.Self(UrlTemplate.Resolve(Route.Api.ForSpace(runbook.SpaceId).Runbooks.GetRunbookSnapshotTemplate,
                new { id = runbook.Id }))
        };

        // The project is loaded before the package and git steps because both need it, as does the
        // project reference.
        var project = await projectStore.GetAsync(runbook.ProjectId.Value, cancellationToken);

        var feeds = await feedStore.AsUserWithAllPermissions().WithFullTableCache().Query().ToListAsync(cancellationToken);

        var packageSteps = runbookProcess.GetEnabledPackageActions();
        var projectReference = GetProjectReference(project, runbook);
        
        var variables = await variableLoader.LoadForRunbookSnapshot(projectReference, runbook, runbookProcess, octopusPrincipal, null, cancellationToken);

        // The lookup lambda lets the package creator load other projects by id, getting null
        // rather than a failure for an id that isn't stored.
        result.Packages = await templatePackageCreator.CreateTemplatePackagesForRunbook(packageSteps, variables, feeds, async (id, ct) => await projectStore.GetOrNullAsync(id, ct), project, runbook, cancellationToken);
        result.GitResources = templateGitResourceCreator.CreateTemplateGitResourcesForRunbookSnapshot(
            runbookProcess.GetAllResolvedEnabledActions(), 
            variables,
            project);

        return result;
    }

    /// <summary>
    /// The order of checks matters. A runbook whose id is a RunbookGitId uses that id's git ref. A
    /// runbook without one, in a project with git persistence settings, falls back to the default
    /// branch. Any other runbook uses a database reference.
    /// </summary>
    static ProjectReference GetProjectReference(Project project, Runbook runbook)
    {
        if (runbook.Id is RunbookGitId runbookGitId)
        {
            return new GitProjectReference(project, runbookGitId.GitRef);
        }

        if (project.PersistenceSettings is GitPersistenceSettings)
        {
            return GitProjectReference.ForDefaultBranch(project);
        }

        return new DatabaseProjectReference(project);
    }
}
