/*
 * Builds the variable collection for a project deployment, a stored release or a runbook snapshot
 * by handing off to a new ReleaseAndRunbookSnapshotCreationVariableLoader on each call. The
 * constructor keeps the injected stores and services, and the three public methods differ only in
 * which entry point they call and where its inputs come from. Load and LoadForRunbookSnapshot pass
 * the caller's process, principal and query executor straight through. LoadForRelease instead
 * rebuilds the project, channel and deployment process from ids stored on the release. It then
 * delegates with no principal and with the AsUserWithAllPermissions variants of the stores and
 * query executor.
 */
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.VersionControlSystemStorage.Git.Internals;
using CalvaDor.Extensibility.Authentication.HostServices;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.Variables;

public class VariableLoader : IVariableLoader
{
    readonly IOctopusQueryExecutor queryExecutor;
    readonly SpecialVariableCollector specialVariableCollector;
    readonly TagTesterFactory tagTesterFactory;
    readonly IDocumentStore<Project, string> projectDocumentStore;
    readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
    /// <summary>
    /// Not injected directly: the constructor fills it from a keyed index using the "Database" key.
    /// </summary>
    readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> snapshotDeploymentProcessDocumentStore;
    readonly IReadOnlyDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore;
    readonly IDocumentStore<ProjectGroup, string> projectGroupDocumentStore;
    readonly IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;

    public VariableLoader(IOctopusQueryExecutor queryExecutor,
                          SpecialVariableCollector specialVariableCollector,
                          TagTesterFactory tagTesterFactory,
                          IDocumentStore<Project, string> projectDocumentStore,
                          IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
                          IIndex<string, IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier>> snapshotDeploymentProcessDocumentStore,
                          IReadOnlyDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore,
                          IDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
                          IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader)
    {
        this.queryExecutor = queryExecutor;
        this.specialVariableCollector = specialVariableCollector;
        this.tagTesterFactory = tagTesterFactory;
        this.projectDocumentStore = projectDocumentStore;
        this.channelDocumentStore = channelDocumentStore;
        // Picks the "Database" registration out of the keyed index once, so every later snapshot
        // lookup goes through that one store.
        this.snapshotDeploymentProcessDocumentStore = snapshotDeploymentProcessDocumentStore["Database"];
        this.projectVariablesDocumentStore = projectVariablesDocumentStore;
        this.projectGroupDocumentStore = projectGroupDocumentStore;
        this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
    }

    public async Task<VariableCollection> Load(ProjectReference projectReference, Channel channel, IProcess process, IOctopusPrincipal octopusPrincipal, Release release, CancellationToken cancellationToken)
    {
        // The delegate loader is given the stores and collectors but not the query executor, which
        // is passed per call so LoadForRelease can supply a different one.
        var loader = new ReleaseAndRunbookSnapshotCreationVariableLoader(specialVariableCollector, tagTesterFactory, projectVariablesDocumentStore, projectGroupDocumentStore, projectTemplateSnapshotLoader);
        return await loader.LoadForProject(projectReference, channel, process, octopusPrincipal, queryExecutor, release, cancellationToken);
    }

    public async Task<VariableCollection> LoadForRelease(Release release, CancellationToken cancellationToken)
    {
        var variableLoader = new ReleaseAndRunbookSnapshotCreationVariableLoader(specialVariableCollector, tagTesterFactory, projectVariablesDocumentStore, projectGroupDocumentStore, projectTemplateSnapshotLoader);
        // Each lookup in this method goes through AsUserWithAllPermissions, so the reads do not
        // depend on who is calling.
        var project = await projectDocumentStore.AsUserWithAllPermissions().GetAsync(release.ProjectId.Value, cancellationToken);
        var channel = await channelDocumentStore.AsUserWithAllPermissions().GetAsync(release.ChannelId.Value, cancellationToken);
        // The process is loaded by the snapshot id recorded on the release, so variables are
        // resolved against the process captured with the release rather than the project's current
        // one.
        var snapshotDeploymentProcess = await snapshotDeploymentProcessDocumentStore
                                                    .AsUserWithAllPermissions()
                                                    .GetAsync(release.ProjectDeploymentProcessSnapshotId, cancellationToken);

        // A release that records a GitRef gets a Git project reference at that commit or ref; a
        // release with no version control reference, or one without a GitRef, falls back to a
        // database reference. The cast gives both branches of the conditional a common type.
        var projectReference = release.VersionControlReference?.GitRef != null
            ? new GitProjectReference(project, release.VersionControlReference.ToGitCommitOrRef())
            : (ProjectReference)new DatabaseProjectReference(project);

        // No principal is passed here, unlike the other two entry points, and the query executor
        // is switched to its AsUserWithAllPermissions form to match the lookups above.
        return await variableLoader.LoadForProject(projectReference, channel, snapshotDeploymentProcess, null, queryExecutor.AsUserWithAllPermissions(), release, cancellationToken);
    }

    public async Task<VariableCollection> LoadForRunbookSnapshot(ProjectReference projectReference, Runbook runbook, IProcess process, IOctopusPrincipal octopusPrincipal, RunbookSnapshot runbookSnapshot, CancellationToken cancellationToken)
    {
        var loader = new ReleaseAndRunbookSnapshotCreationVariableLoader(specialVariableCollector, tagTesterFactory, projectVariablesDocumentStore, projectGroupDocumentStore, projectTemplateSnapshotLoader);
        // Runbooks go through LoadForRunbook with the snapshot in place of a release; otherwise
        // the inputs are passed through unchanged as in Load.
        return await loader.LoadForRunbook(projectReference, runbook, process, octopusPrincipal, queryExecutor, runbookSnapshot, cancellationToken);
    }
}
