/*
 * Assembles the release template for a deployment process. It looks up the process, its project,
 * and an optional release. From these it works out which project path to read from, choosing a
 * release's Git commit, then its Git ref, then the project's own path. That path decides where
 * deployment settings come from when the release carries none. The handler then gathers the
 * channel, variables, the latest releases per channel and all feeds, and hands everything to
 * ReleaseTemplateCreator.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentProcesses;
using Octopus.Core.Features.DeploymentProcesses.MessageContracts;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Features.Variables;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Git;
using Octopus.Variables;
using Octopus.Git;

namespace Octopus.Core.Features.RunbookSnapshots
{
    using DeploymentSettings = Octopus.Core.Model.Projects.DeploymentSettings;
    public class GetReleaseSnapshotTemplateRequestHandler : IHandleRequest<GetReleaseSnapshotTemplateRequest, GetReleaseSnapshotTemplateResponse>
    {
        readonly IVariableLoader variableLoader;
        readonly IOctopusPrincipalInternal octopusPrincipal;
        readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        readonly ReleaseTemplateCreator releaseTemplateCreator;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore;
        readonly IReadOnlyDocumentStore<Feed, string> feedDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> snapshotDeploymentProcessDocumentStore;
        /// <summary>
        /// Unlike the snapshot store, this store is injected directly and is the first one tried
        /// when the deployment process is looked up.
        /// </summary>
        readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore;

        public GetReleaseSnapshotTemplateRequestHandler(
            IVariableLoader variableLoader,
            IOctopusPrincipalInternal octopusPrincipal,
            IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
            ReleaseTemplateCreator releaseTemplateCreator,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore,
            IReadOnlyDocumentStore<Feed, string> feedDocumentStore,
            IIndex<string, IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier>> snapshotDeploymentProcessDocumentStore,
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore,
            IReadOnlyDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore)
        {
            this.variableLoader = variableLoader;
            this.octopusPrincipal = octopusPrincipal;
            this.channelDocumentStore = channelDocumentStore;
            this.releaseTemplateCreator = releaseTemplateCreator;
            this.projectDocumentStore = projectDocumentStore;
            this.releaseDocumentStore = releaseDocumentStore;
            this.feedDocumentStore = feedDocumentStore;
            // Takes the store registered under the "Database" key in the Autofac index, so the
            // fallback lookup in Handle always uses that keyed registration.
            this.snapshotDeploymentProcessDocumentStore = snapshotDeploymentProcessDocumentStore["Database"];
            this.currentDeploymentProcessDocumentStore = currentDeploymentProcessDocumentStore;
            this.deploymentSettingsDocumentStore = deploymentSettingsDocumentStore;
            this.runbookProcessStore = runbookProcessStore;
        }

        public async Task<GetReleaseSnapshotTemplateResponse> Handle(GetReleaseSnapshotTemplateRequest request, CancellationToken cancellationToken)
        {
            var deploymentProcessId = new DeploymentProcessDatabaseId(request.DeploymentProcessId.Value);
            // The current store is tried first. Only when it yields null does the lookup fall back
            // to the snapshot store, using the same database id.
            var deploymentProcess = await currentDeploymentProcessDocumentStore.GetOrNullAsync(deploymentProcessId, cancellationToken)
                                    ?? await snapshotDeploymentProcessDocumentStore.GetAsync(deploymentProcessId, cancellationToken);
            var project = await projectDocumentStore.GetAsync(deploymentProcess.ProjectId.Value, cancellationToken);
            // A null ReleaseId leaves release null, and the later steps then fall back to the
            // project's own path, settings and variables context.
            var release = request.ReleaseId == null ? null : await releaseDocumentStore.GetAsync(request.ReleaseId, cancellationToken);

            var projectPath = GetProjectPath(release, project);
            var projectReference = ProjectReference.FromProjectPath(project, projectPath);
            // A release's own deployment settings win. Without them, settings are loaded through a
            // Git id when the path is a ProjectPathWithGitRef, or otherwise through the database
            // id derived from the project id. For example, a null release on a project whose path
            // carries a Git ref reads the settings at that ref.
            var deploymentSettings = release?.DeploymentSettings ??
                                     (await deploymentSettingsDocumentStore.GetAsync(
                                         projectPath is ProjectPathWithGitRef gitPath
                                             ? new DeploymentSettingsGitId(gitPath.ProjectId, gitPath.GitRef)
                                             : DeploymentSettingsDatabaseId.DeriveFromProjectId(project.Id.ToProjectId()), cancellationToken)).ToReleaseDeploymentSettings();


            // All of the project's channels are loaded even when the request names a channel,
            // because the same list is handed to the template creator below.
            var projectChannels = await channelDocumentStore.GetForProjectAsync(project.Id.ToProjectId(), cancellationToken);
            // A requested channel is fetched by its id, while a missing one is chosen from the
            // project's channels with FindAGoodDefault.
            var channel = request.Channel != null
                ? await channelDocumentStore.GetAsync(request.Channel.Value, cancellationToken)
                : projectChannels.FindAGoodDefault();

            var variables = await variableLoader.Load(projectReference,
                channel,
                deploymentProcess,
                octopusPrincipal,
                release,
                cancellationToken);

            // Gets the latest release in each of the project's channels. ApplyChecksToResultsOnly
            // is applied to the release store before the query is built.
            var latestReleasesByChannel = await ReleaseQueryGenerator.GetLatestByProjectChannelQuery(releaseDocumentStore.ApplyChecksToResultsOnly(),
                                                                          new[] { project.Id })
                                                                      .ToListAsync(cancellationToken);

            // Every feed is read with all permissions and through the full table cache,
            // independent of the calling principal.
            var feeds = await feedDocumentStore.AsUserWithAllPermissions().WithFullTableCache().Query().ToListAsync(cancellationToken);

            // The channels are passed as a delegate over the list already loaded. The project
            // lookup goes through GetOrNullAsync, so an unknown id gives null to the creator
            // instead of the lookup that GetAsync performs elsewhere.
            var releaseTemplate = await releaseTemplateCreator.Create(project,
                deploymentProcess,
                deploymentSettings,
                channel,
                variables,
                latestReleasesByChannel,
                () => projectChannels,
                feeds,
                async (id, ct) => await projectDocumentStore.GetOrNullAsync(id, ct),
                cancellationToken);
            var response = new GetReleaseSnapshotTemplateResponse(releaseTemplate);
            return response;
        }

        /// <summary>
        /// Precedence is: the release's Git commit, then its Git ref, then the project's own path.
        /// A null or empty string counts as absent, so a release with GitCommit "" and GitRef set
        /// resolves through the ref. A null release, or one with neither value, resolves through
        /// the project.
        /// </summary>
        internal static ProjectPath GetProjectPath(Release? release, Project project)
        {
            ProjectPath? projectPath = null;

            if (release is not null)
            {
                if (release.VersionControlReference is { GitCommit: not null and not "" } gitCommitVersionControlReference)
                {
                    // The path is built from the release's ProjectId, not from the project that
                    // was passed in.
                    projectPath = (release.ProjectId, gitCommitVersionControlReference.GitCommit.ToGitCommit()).ToProjectPath();
                }
                else if (release.VersionControlReference is { GitRef: not null and not "" } gitRefVersionControlReference)
                {
                    projectPath = (release.ProjectId, gitRefVersionControlReference.GitRef.ToGitRef()).ToProjectPath();
                }
            }

            // This runs only when no release value was used, covering a null release as well as a
            // release with no usable commit or ref.
            projectPath ??= project.ToProjectPath();
            return projectPath;
        }
    }
}
