/*
 * Builds a release template resource for a project through two mediator requests: one for projects
 * stored in the database and one for projects held in Git. Each request loads the project and
 * rejects it if its storage kind does not match the route. It then wraps the project in a matching
 * project reference and passes it to a shared private method. That method picks the deployment
 * process, validates and expands its template steps, and gathers channels, the chosen channel, an
 * optional release, variables, deployment settings, the latest release per channel and the feeds.
 * All of these go to ReleaseTemplateCreator in one call, which produces the result.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentProcesses;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Features.Releases;
using Octopus.Core.Features.Variables;
using Octopus.Core.Git;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Permissions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Releases
{
    using DeploymentSettings = Octopus.Core.Model.Projects.DeploymentSettings;
    /// <summary>
    /// Implements both request interfaces so the database and Git routes share HandleInternal; only
    /// the kind of project reference differs between them.
    /// </summary>
    internal class GetReleaseTemplateRequestV1Handler :
        IHandleRequest<GetReleaseTemplateInDatabaseRequestV1, GetReleaseTemplateInDatabaseResponseV1>,
        IHandleRequest<GetReleaseTemplateInGitRequestV1, GetReleaseTemplateInGitResponseV1>
    {
        readonly IVariableLoader variableLoader;
        readonly IOctopusPrincipalInternal octopusPrincipal;
        readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        readonly ReleaseTemplateCreator releaseTemplateCreator;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> currentDeploymentSettingsDocumentStore;
        readonly IReadOnlyDocumentStore<Feed, string> feedDocumentStore;
        readonly IGitRefResolver gitRefResolver;
        readonly ProcessTemplates.IProcessTemplateStepExpander processTemplateStepExpander;
        readonly Model.ProcessTemplates.ProcessTemplateStepValidator processTemplateStepValidator;
        /// <summary>
        /// Used only when the project reference has both a template slug and an upgrade constraint,
        /// to load the process and the template version that constraint resolves to.
        /// </summary>
        readonly ProjectTemplates.IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;
        readonly ProjectTemplates.ProjectTemplateParameterValidator projectTemplateParameterValidator;

        public GetReleaseTemplateRequestV1Handler(
            IVariableLoader variableLoader,
            IOctopusPrincipalInternal octopusPrincipal,
            IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
            ReleaseTemplateCreator releaseTemplateCreator,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore,
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore,
            IReadOnlyDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> currentDeploymentSettingsDocumentStore,
            IReadOnlyDocumentStore<Feed, string> feedDocumentStore,
            IGitRefResolver gitRefResolver,
            ProcessTemplates.IProcessTemplateStepExpander processTemplateStepExpander,
            Model.ProcessTemplates.ProcessTemplateStepValidator processTemplateStepValidator,
            ProjectTemplates.IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader,
            ProjectTemplates.ProjectTemplateParameterValidator projectTemplateParameterValidator
        )
        {
            this.variableLoader = variableLoader;
            this.octopusPrincipal = octopusPrincipal;
            this.channelDocumentStore = channelDocumentStore;
            this.releaseTemplateCreator = releaseTemplateCreator;
            this.projectDocumentStore = projectDocumentStore;
            this.releaseDocumentStore = releaseDocumentStore;
            this.currentDeploymentProcessDocumentStore = currentDeploymentProcessDocumentStore;
            this.currentDeploymentSettingsDocumentStore = currentDeploymentSettingsDocumentStore;
            this.feedDocumentStore = feedDocumentStore;
            this.gitRefResolver = gitRefResolver;
            this.processTemplateStepExpander = processTemplateStepExpander;
            this.processTemplateStepValidator = processTemplateStepValidator;
            this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
            this.projectTemplateParameterValidator = projectTemplateParameterValidator;
        }

        public async Task<GetReleaseTemplateInDatabaseResponseV1> Handle(GetReleaseTemplateInDatabaseRequestV1 request, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
            // Throws when the project is version controlled, so a Git project cannot be read
            // through the database route; the Git handler makes the opposite check.
            project.ThrowNonVersionControlledRouteErrorIfInGit();

            var resource =  await HandleInternal(new DatabaseProjectReference(project), request, cancellationToken);
            return new GetReleaseTemplateInDatabaseResponseV1(resource);
        }

        /// <summary>
        /// Same flow as the database handler, but requires a version-controlled project and adds a
        /// resolved Git ref to the reference.
        /// </summary>
        public async Task<GetReleaseTemplateInGitResponseV1> Handle(GetReleaseTemplateInGitRequestV1 request, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
            project.ThrowVersionControlledRouteErrorIfInDatabase();

            // The resolved ref, not the raw request value, goes into the GitProjectReference that
            // every later lookup uses.
            var gitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);
            var resource = await HandleInternal(new GitProjectReference(project, gitRef), request, cancellationToken);
            return new GetReleaseTemplateInGitResponseV1(resource);
        }

        private async Task<ReleaseTemplateResource> HandleInternal(ProjectReference projectReference, IGetReleaseTemplateRequestV1 request, CancellationToken cancellationToken)
        {
            DeploymentProcess deploymentProcess;
            // Both the template slug and the upgrade constraint must be non-null; if only one is
            // set, the project is treated as a plain project and its stored process is used.
            if (projectReference.ProjectTemplateSlug != null && projectReference.ProjectTemplateVersionUpgradeConstraint != null)
            {
                deploymentProcess = await projectTemplateSnapshotLoader.LoadAsDeploymentProcessForTemplatedProject(projectReference, cancellationToken);

                // The snapshot is loaded separately from the process so the project's template
                // parameters can be checked against the version chosen by the upgrade constraint;
                // that check finishes before any later step runs.
                var projectTemplateSnapshot =
                    await projectTemplateSnapshotLoader.LoadProjectTemplateVersionResolvedByUpgradeConstraint(
                        projectReference,
                        cancellationToken);
                await projectTemplateParameterValidator.Validate(
                    projectReference,
                    projectTemplateSnapshot,
                    cancellationToken);
            }
            else
            {
                // Plain projects read the process stored under the reference's
                // DeploymentProcessId.
                deploymentProcess = await currentDeploymentProcessDocumentStore.GetAsync(
                    projectReference.DeploymentProcessId, cancellationToken);
            }

            // Validation runs on the process before its template steps are expanded; an invalid
            // result stops the request with a DomainValidationException that carries the result.
            var processValidationResult = await processTemplateStepValidator.Validate(deploymentProcess, cancellationToken);
            if (!processValidationResult.IsValid)
            {
                throw new DomainValidationException(processValidationResult);
            }

            try
            {
                // Expansion replaces the process variable, so the variable load and the release
                // template both see the expanded steps.
                deploymentProcess = await processTemplateStepExpander.Expand(deploymentProcess, cancellationToken);
            }
            catch (ProcessTemplates.ProcessTemplateUnsharedException exception)
            {
                // An unshared template becomes a DomainException that keeps the original message,
                // adds that only future releases are blocked, and keeps the original exception as
                // the inner one.
                throw new DomainException(exception.Message +
                                          " Existing releases can still be deployed, but future releases can’t be deployed unless the template is removed from the process.", exception);
            }

            // The project's channels are loaded once and reused both to pick a default channel and
            // in the lambda passed to the creator.
            var projectChannels = await channelDocumentStore.GetForProjectAsync(projectReference.Id, cancellationToken);
            // An explicit channel id wins; when none is given, FindAGoodDefault picks one from the
            // project's channels.
            var channel = request.Channel != null ? await channelDocumentStore.GetAsync(request.Channel.Value, cancellationToken) : projectChannels.FindAGoodDefault();
            // The release stays null when no release id is given, which affects both the variable
            // load and where the deployment settings come from below.
            var release = request.ReleaseId == null ? null : await releaseDocumentStore.GetAsync(request.ReleaseId, cancellationToken);

            // Variables are loaded from the expanded process, the chosen channel, the caller's
            // principal and the optional release.
            var variables = await variableLoader.Load(projectReference, channel, deploymentProcess, octopusPrincipal, release, cancellationToken);

            // An existing release's own settings take precedence; with no release, or a release
            // whose settings are null, the project's current settings are loaded and converted to
            // the release form.
            var deploymentSettings = release?.DeploymentSettings ?? (await currentDeploymentSettingsDocumentStore.GetAsync(projectReference.DeploymentSettingsId, cancellationToken)).ToReleaseDeploymentSettings();

            // Lists the latest releases for each channel of this project, querying through
            // ApplyChecksToResultsOnly.
            var latestReleasesByChannel = await releaseDocumentStore.ApplyChecksToResultsOnly()
                .GetLatestByProjectChannelQuery(projectReference.Id.Value)
                .ToListAsync(cancellationToken);

            // Every feed is queried through AsUserWithAllPermissions and the full table cache, not
            // through the store's default view.
            var allFeeds = await feedDocumentStore.AsUserWithAllPermissions().WithFullTableCache().Query().ToListAsync(cancellationToken);

            // Channels are passed as a lambda that returns the list already loaded, and projects
            // as a lookup that may return null, so the creator fetches other projects only when it
            // needs them.
            return await releaseTemplateCreator.Create(projectReference.Project, deploymentProcess, deploymentSettings, channel, variables,
                latestReleasesByChannel, () => projectChannels, allFeeds, async (id, ct) => await projectDocumentStore.GetOrNullAsync(id, ct), cancellationToken);
        }
    }
}
