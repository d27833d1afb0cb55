/*
 * Builds a ready-to-explore sample project inside a space, reusing shared fixtures where they
 * already exist. Handle is the only entry point. It first finds or creates three environments, two
 * deployment targets, a lifecycle and a project group. It then creates a new project and fills it
 * with variables, settings, an icon, a deployment process, two releases with historical logs and a
 * runbook. Each step is delegated to the mediator or a sample-project service. The environment
 * list fetched first is threaded through later steps, which index it by position.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Capabilities.MessageContracts;
using Octopus.Core.Features.DeploymentProcesses;
using Octopus.Core.Features.DeploymentProcesses.Ocl.MessageContracts;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Icons.MessageContracts;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Features.Onboarding.MessageContracts;
using Octopus.Core.Features.Packages.MessageContracts;
using Octopus.Core.Features.ProjectGroups.Mapping;
using Octopus.Core.Features.ProjectGroups.MessageContracts;
using Octopus.Core.Features.SampleProjects.MessageContracts;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Variables.MessageContracts;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Packages;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.SampleProjects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Endpoints;
using Octopus.Core.Resources.Projects;
using Octopus.Core.Security;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentSettings;
using CalvaDor.MessageContracts.Features.ProjectGroups;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Octopus.Shared.Util;
using Octopus.Time;

namespace Octopus.Core.Features.Onboarding
{
    /// <summary>
    /// Every dependency is injected through the primary constructor. The class keeps no state of
    /// its own between calls, so each Handle call works only from its command and the stores.
    /// </summary>
    public class CreateSampleProjectBffCommandHandler(
        IDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
        IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
        IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentDocumentStore,
        IDocumentStore<SampleProject, SampleProjectId> sampleProjectDocumentStore,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<Model.Projects.Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseDocumentStore,
        IBuiltInPackageRepository builtInPackageRepository,
        SampleProjectService sampleProjectService,
        SampleProjectRunbookCreator sampleProjectRunbookCreator,
        SampleProjectHistoricalLogCreationService sampleProjectHistoricalLogCreationService,
        SampleProjectLifecycleService sampleProjectLifecycleService,
        IAmplitudeAnalyticsService analyticsService,
        IOctopusPrincipalProvider octopusPrincipalProvider,
        IClock clock,
        IMediator mediator,
        IUnitOfWorkExecutor unitOfWorkExecutor,
        IOctopusFileSystem fileSystem) : IHandleCommand<CreateSampleProjectBffCommand, CreateSampleProjectBffResponse>
    {
        /// <summary>
        /// The order of steps matters. Environments must exist before the targets and lifecycle
        /// that reference them. The project must exist before its variables, settings, icon and
        /// process are written. The process must exist before releases are created against it.
        /// Finally, a SampleProject record links command.SampleProjectName to the new project id,
        /// and a SampleProjectCreatedEvent is posted with the caller's user id and the current UTC
        /// time.
        /// </summary>
        public async Task<CreateSampleProjectBffResponse> Handle(CreateSampleProjectBffCommand command, CancellationToken cancellationToken)
        {
            // The list always has three entries in the fixed order Development, Staging,
            // Production. The indexes 0, 1 and 2 used below depend on that order.
            var environments = (await GetOrCreateEnvironments(command, cancellationToken)).ToList();

            // Development and Staging share one target, and Production gets its own. A target
            // whose name already exists is left untouched, including its environment scoping.
            await TryCreateDeploymentTarget(command, SampleProjectConstants.GetDeploymentTargetName("Development, Staging"), new[] { environments[0], environments[1] }, cancellationToken);
            await TryCreateDeploymentTarget(command, SampleProjectConstants.GetDeploymentTargetName("Production"), new[] { environments[2] }, cancellationToken);

            // The lifecycle service receives all three environments in order, so its phases can be
            // built from them.
            var lifecycle = await sampleProjectLifecycleService.GetOrCreateLifecycle(command.SpaceId, environments, cancellationToken);

            var projectGroupResource = await GetOrCreateProjectGroup(command, cancellationToken);
            // Each call asks the service for a fresh project name, so repeated runs in the same
            // space produce separately named projects. The environments, targets and group, by
            // contrast, are shared across runs.
            var nextSampleProjectName = await sampleProjectService.GetNextSampleProjectName(cancellationToken);

            var projectResource = await mediator.Do<CreateProjectCommand, CreateProjectResponse>(new CreateProjectCommand(command.SpaceId, nextSampleProjectName, projectGroupResource.Id.ToProjectGroupId(), lifecycle.Id.ToLifecycleId())
            {
                Description = """
                              Explore how to automate your deployments with Octopus Deploy.

                              Edit the custom script step, tweak the variables, and run your first deployment. Experiment and make it your own!
                              """
            }, cancellationToken);

            await CreateProjectVariables(command, projectResource.Project, environments, cancellationToken);

            var projectId = projectResource.Project.Id.ToProjectId();

            // Disallowing deployments to no targets means sample deployments need one of the
            // targets created above to be in scope.
            await mediator.Do<ModifyDeploymentSettingsInDatabaseCommand, ModifyDeploymentSettingsInDatabaseResponse>(new ModifyDeploymentSettingsInDatabaseCommand(command.SpaceId, projectId)
            {
                ConnectivityPolicy = { AllowDeploymentsToNoTargets = false }
            }, cancellationToken);

            // Sets a fixed icon name and colour value on the project.
            await mediator.Do<ModifyProjectIconCommand, ModifyProjectIconResponse>(new ModifyProjectIconCommand(command.SpaceId, projectId, "map-signs", "#5E2EA2"), cancellationToken);

            await sampleProjectDocumentStore.Add(new SampleProject(await sampleProjectDocumentStore.AllocateId(cancellationToken), command.SampleProjectName, projectId, command.SpaceId), cancellationToken);

            await CreateDeploymentProcess(command, projectResource.Project, cancellationToken);

            await CreateHistoricalDeployments(command, projectId, environments, cancellationToken);

            await sampleProjectRunbookCreator.CreateRunbookAndRunbookRun(command.SpaceId, projectId, cancellationToken);

            await analyticsService.PostBackendEvents([new SampleProjectCreatedEvent(octopusPrincipalProvider.UserId, projectId, command.SampleProjectReference, clock.GetUtcTime())], cancellationToken);

            return new CreateSampleProjectBffResponse(projectResource.Project);
        }

        /// <summary>
        /// The variable set already exists once the project is created, so it is read back here
        /// rather than built from scratch. Id, SpaceId, Version, OwnerId and ScopeValues are copied
        /// from the stored set. Only the Variables list is replaced, with the sample variables
        /// derived from the three environments.
        /// </summary>
        async Task CreateProjectVariables(
            CreateSampleProjectBffCommand command,
            ProjectResource project,
            IReadOnlyList<EnvironmentResource> environments,
            CancellationToken cancellationToken)
        {
            var getProjectVariableRequest = new GetProjectVariableSetInDatabaseRequest(command.SpaceId, project.Id.ToProjectId());
            var projectVariablesResponse = await mediator.Request<GetProjectVariableSetInDatabaseRequest, GetProjectVariableSetInDatabaseResponse>(getProjectVariableRequest, cancellationToken);

            var updateProjectVariablesCommand = new ModifyVariableSetCommand
            {
                Id = projectVariablesResponse.Variables.Id,
                SpaceId = projectVariablesResponse.Variables.SpaceId,
                Version = projectVariablesResponse.Variables.Version,
                OwnerId = projectVariablesResponse.Variables.OwnerId,
                Variables = sampleProjectService.GetProjectVariables(environments),
                ScopeValues = projectVariablesResponse.Variables.ScopeValues
            };

            await mediator.Do<ModifyVariableSetCommand, ModifyVariableSetResponse>(updateProjectVariablesCommand, cancellationToken);
        }

        /// <summary>
        /// The generated steps reference the built-in feed by its id. This is the same feed that
        /// UploadPackageForReleaseToFeed later pushes release packages to.
        /// </summary>
        async Task CreateDeploymentProcess(CreateSampleProjectBffCommand command, ProjectResource project, CancellationToken cancellationToken)
        {
            //Create a deployment process
            var builtInFeed = await builtInPackageRepository.GetFeed(cancellationToken);
            await mediator.Do<ModifyDeploymentProcessInDatabaseCommand, ModifyDeploymentProcessInDatabaseResponse>(
                new ModifyDeploymentProcessInDatabaseCommand(command.SpaceId, project.Id.ToProjectId(), 0, SampleProjectDeploymentProcess.GetProjectDeploymentProcessSteps(builtInFeed.Id)), cancellationToken);
        }

        /// <summary>
        /// The three lookups run one after another, not in parallel. The return order is what
        /// Handle and CreateHistoricalDeployments rely on for their index positions.
        /// </summary>
        async Task<IEnumerable<EnvironmentResource>> GetOrCreateEnvironments(CreateSampleProjectBffCommand command, CancellationToken cancellationToken)
        {
            var devEnvironment = await GetOrCreateEnvironment("Development");
            var stagingEnvironment = await GetOrCreateEnvironment("Staging");
            var prodEnvironment = await GetOrCreateEnvironment("Production");

            return new[] { devEnvironment, stagingEnvironment, prodEnvironment };

            async Task<EnvironmentResource> GetOrCreateEnvironment(string name)
            {
                // Matches on name alone and takes the first hit if several environments share that
                // name.
                var environment = await environmentDocumentStore.Query().Where(x => x.Name == name).FirstOrDefaultAsync(cancellationToken);

                if (environment != null) return environment.ToEnvironmentResource();

                // Creation goes through the unit-of-work executor, which hands in its own mediator
                // and cancellation token. The string is the label passed with that execution. The
                // created environment resource is taken from the response.
                return (await unitOfWorkExecutor.Execute(async (IMediator innerMediator, CancellationToken ct) => await innerMediator.Do<CreateEnvironmentCommand, CreateEnvironmentResponse>(new CreateEnvironmentCommand(command.SpaceId, name), ct), cancellationToken,
                    "GetOrCreateEnvironments")).Environment;
            }
        }

        /// <summary>
        /// Creates a target only when no target with this name exists. An existing one is neither
        /// checked nor updated against the requested environments.
        /// </summary>
        async Task TryCreateDeploymentTarget(
            CreateSampleProjectBffCommand command,
            string deploymentTargetName,
            IEnumerable<EnvironmentResource> environments,
            CancellationToken cancellationToken)
        {
            // find the deployment target, create if not exists
            if (await deploymentTargetDocumentStore.Query().Where(x => x.Name == deploymentTargetName).FirstOrDefaultAsync(cancellationToken) == null)
            {
                // Each new target gets the environment ids given and the single role
                // "sample-app-server". Targets created by the two calls in Handle therefore share
                // that role.
                await mediator.Do<CreateDeploymentTargetCommand, CreateDeploymentTargetResponse>(
                    new CreateDeploymentTargetCommand(
                        command.SpaceId,
                        deploymentTargetName,
                        environments.Select(x => x.Id.ToDeploymentEnvironmentId()).ToReferenceCollection(),
                        new ReferenceCollection { "sample-app-server" })
                    {
                        // An offline drop endpoint with an artifact destination means the target
                        // needs no running agent. The two directories are Windows-style paths
                        // stored on the endpoint.
                        Endpoint = new OfflineDropEndpointResource
                        {
                            Destination = new OfflineDropDestinationResource { DestinationType = OfflineDropDestinationType.Artifact },
                            ApplicationsDirectory = "C:\\Applications",
                            OctopusWorkingDirectory = "C:\\Octopus"
                        }
                    },
                    cancellationToken
                );
            }
        }

        /// <summary>
        /// Finds the group by its fixed name, or creates it in the command's space. Every sample
        /// project from this handler therefore lands in the same group.
        /// </summary>
        async Task<ProjectGroupResource> GetOrCreateProjectGroup(CreateSampleProjectBffCommand command, CancellationToken cancellationToken)
        {
            var projectGroup = await projectGroupDocumentStore.Query().Where(x => x.Name == "Sample Project Group").FirstOrDefaultAsync(cancellationToken);
            if (projectGroup != null)
            {
                return projectGroup.ToProjectGroupResource();
            }

            var response = await mediator.Do<CreateProjectGroupCommand, CreateProjectGroupResponse>(new CreateProjectGroupCommand(command.SpaceId, "Sample Project Group"), cancellationToken);
            return response.Resource;
        }

        /// <summary>
        /// The environments are reloaded from the document store as model objects, because the
        /// historical log service takes DeploymentEnvironmentBase values rather than resources. A
        /// missing id here would surface as whatever GetAsync does for absent documents.
        /// </summary>
        async Task CreateHistoricalDeployments(CreateSampleProjectBffCommand command, ProjectId projectId, IReadOnlyList<EnvironmentResource> environments, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(projectId.Value, cancellationToken);
            var environmentDev = await environmentDocumentStore.GetAsync(environments[0].Id, cancellationToken);
            var environmentTest = await environmentDocumentStore.GetAsync(environments[1].Id, cancellationToken);
            var environmentProd = await environmentDocumentStore.GetAsync(environments[2].Id, cancellationToken);

            // Each key is a release version, and its value is the list of environments that
            // release appears deployed to. Release 0.0.1 is shown as deployed to all three
            // environments. Release 0.0.2 stops at Development and Staging, leaving Production
            // behind.
            var releasesToDeployments = new Dictionary<string, List<DeploymentEnvironmentBase>>
            {
                { "0.0.1", [environmentDev, environmentTest, environmentProd] },
                { "0.0.2", [environmentDev, environmentTest] },
            };

            // A default channel named after the project is created, and both releases are placed
            // in it.
            var createChannelCommand = new CreateChannelCommand(project.SpaceId, project.Id.ToProjectId(), project.Name + " Channel") { IsDefault = true };
            var channel = (await mediator.Do<CreateChannelCommand, CreateChannelResponse>(createChannelCommand, cancellationToken)).Channel;

            foreach (var releaseToDeployment in releasesToDeployments)
            {
                // The selected package is tied to the step named "Deploy your code", with the
                // release number as its version. For example, release 0.0.2 selects package
                // version 0.0.2.
                var releaseResource = await mediator.Do<CreateReleaseCommand, CreateReleaseResponse>(
                    new CreateReleaseCommand(command.SpaceId, projectId, releaseToDeployment.Key)
                    {
                        ChannelId = channel.Id.ToChannelId(),
                        SelectedPackages = new List<SelectedPackage> { new("Deploy your code", "", releaseToDeployment.Key) }
                    }, cancellationToken);

                // push the sample package for the release to the built-in feed
                await UploadPackageForReleaseToFeed(command, releaseToDeployment.Key, cancellationToken);

                // create historical logs for releases
                var release = await releaseDocumentStore.GetAsync(releaseResource.Release.Id, cancellationToken);

                // The release is reread from the store as a model object so the log service
                // receives the persisted release, not the response resource.
                await sampleProjectHistoricalLogCreationService.CreateHistoricalDeploymentLogs(project, release, releaseToDeployment.Value, cancellationToken);
            }
        }

        /// <summary>
        /// The same source archive at OriginalPackagePath is uploaded once per release, each time
        /// under a per-release name. The stream is opened read-only and shared for reading.
        /// </summary>
        async Task UploadPackageForReleaseToFeed(CreateSampleProjectBffCommand command, string releaseNumber, CancellationToken cancellationToken)
        {
            // Makes sure the sample package folder exists before the archive inside it is opened.
            fileSystem.EnsureDirectoryExists(SampleProjectConstants.PackageFolderPath);
            var zipPackageStream = fileSystem.OpenFile(SampleProjectConstants.OriginalPackagePath, FileMode.Open, FileAccess.Read, FileShare.Read);

            // The factory returns the already-opened stream, and the length is taken from that
            // stream up front.
            var fileUploadRequest = new FileUploadRequest(() => zipPackageStream, SampleProjectConstants.GetPackageNameForRelease(releaseNumber), zipPackageStream.Length);

            // IgnoreIfExists lets a repeated run in a space that already holds the package for
            // this release number succeed without replacing it.
            var uploadPackageCommand = new UploadBuiltInPackageCommand(command.SpaceId, fileUploadRequest) { OverwriteMode = OverwriteMode.IgnoreIfExists };
            await mediator.Do<UploadBuiltInPackageCommand, UploadBuiltInPackageResponse>(uploadPackageCommand, cancellationToken);
        }
    }
}
