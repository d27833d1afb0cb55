/*
 * Reacts to a package version being pushed to the built-in feed by creating releases for projects
 * that have automatic release creation turned on. NotifyPackagePushed uses the system-runner
 * executor to load the flagged projects, the space's channels, the latest release per project and
 * channel, each project's deployment process and the built-in feed. It hands these to an
 * AutomaticReleaseCreationReleaseCreator, which decides which releases to make. Each chosen
 * release then goes through CreateRelease one at a time: the release is persisted, a
 * ReleaseCreatedEventV2 is published, an audit event is stored and the outcome is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Packages.ReleaseCreation;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources.Releases.Events;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Shared.Util;
using Octopus.Time;
using Octopus.Versioning;
using Octopus.Variables.Special;
using Serilog;

namespace CalvaDor.Communications.Packages.AutomaticReleaseCreation
{
    /// <summary>
    /// Every field is assigned once in the constructor and never reassigned, so each
    /// NotifyPackagePushed call works only on the data it loads itself.
    /// </summary>
    public class AutomaticReleaseCreationPackageUploadProcessor : IAutomaticReleaseCreationPackageUploadProcessor
    {
        readonly IRawEventStore eventStore;
        
        readonly IReleaseCreationFactory releaseCreationFactory;

        readonly IOctopusQueryExecutor queryExecutor;

        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore;
        readonly IReadOnlyDocumentStore<Release, Server.MessageContracts.Features.Projects.Releases.ReleaseId> releaseDocumentStore;
        readonly IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore;

        /// <summary>
        /// Read through .Value for the space id in log context and the audit event, and for the
        /// space name in failure logs.
        /// </summary>
        readonly Lazy<ISpecificSpacePartition> spacePartition;
        readonly IBuiltInPackageRepository builtInPackageRepository;
        readonly SpecialVariableCollector specialVariableCollector;
        readonly ILogger logger;
        readonly TagTesterFactory tagTesterFactory;
        readonly IMediator mediator;
        readonly IClock clock;
        readonly ISelectedPackagesPassChannelRules selectedPackagesPassChannelRules;
        readonly IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;

        public AutomaticReleaseCreationPackageUploadProcessor(IRawEventStore eventStore,
            IReleaseCreationFactory releaseCreationFactory,
            IOctopusQueryExecutor queryExecutor,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore,
            IReadOnlyDocumentStore<Release, MessageContracts.Features.Projects.Releases.ReleaseId> releaseDocumentStore,
            IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
            Lazy<ISpecificSpacePartition> spacePartition,
            IBuiltInPackageRepository builtInPackageRepository,
            TagTesterFactory tagTesterFactory,
            SpecialVariableCollector specialVariableCollector,
            ILogger logger,
            IMediator mediator,
            IClock clock,
            ISelectedPackagesPassChannelRules selectedPackagesPassChannelRules,
            IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader)
        {
            this.eventStore = eventStore;
            this.releaseCreationFactory = releaseCreationFactory;
            this.queryExecutor = queryExecutor;
            this.projectDocumentStore = projectDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            this.currentDeploymentProcessDocumentStore = currentDeploymentProcessDocumentStore;
            this.releaseDocumentStore = releaseDocumentStore;
            this.projectGroupDocumentStore = projectGroupDocumentStore;
            this.spacePartition = spacePartition;
            this.builtInPackageRepository = builtInPackageRepository;
            this.tagTesterFactory = tagTesterFactory;
            this.specialVariableCollector = specialVariableCollector;
            this.logger = logger;
            this.mediator = mediator;
            this.clock = clock;
            this.selectedPackagesPassChannelRules = selectedPackagesPassChannelRules;
            this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
        }

        public async Task NotifyPackagePushed(IOctopusPrincipalInternal octopusPrincipal, string packageId, IVersion packageVersion, CancellationToken cancellationToken)
        {
            // Attaching these properties once means every log line written through
            // loggerWithContext in this call carries the space, package id and version.
            var loggerWithContext = logger
                .ForContext("SpaceId", spacePartition.Value.SpaceId)
                .ForContext("PackageId", packageId)
                .ForContext("PackageVersion", packageVersion);
            loggerWithContext.Information(
                "Package {PackageId} {PackageVersion} was uploaded. Assessing whether to automatically create any releases.",
                packageId, packageVersion);

            // This one executor is passed into every later load, into the creator's loader
            // callbacks and into CreateRelease, so all reads and writes go through it.
            var systemRunnerQueryExecutor = queryExecutor.AsSystemRunner();

            // Find all the projects that have automatic release creation enabled...
            var projectsWithAutoCreateEnabled = await projectDocumentStore
                .WithFullTableCache()
                .AsSystemRunner()
                .Query()
                .Where(p => p.AutoCreateRelease)
                .ToListAsync(cancellationToken);
            // Returning here means channels, releases, deployment processes and the feed are never
            // loaded when no project has the flag set.
            if (projectsWithAutoCreateEnabled.None())
            {
                loggerWithContext.Information(
                    "There are no projects with automatic release creation enabled. Not creating any releases for package {PackageId} {PackageVersion}.",
                    packageId, packageVersion);
                return;
            }

            // All channels in the space are loaded once here for the creator; CreateRelease later
            // gets a separate per-project channel list for its log line.
            var channels = await channelDocumentStore
                .AsSystemRunner()
                .WithFullTableCache()
                .Query()
                .ToListAsync(cancellationToken);

            // ToArray runs the query now, so the creator sees a snapshot taken before any release
            // in this call is created; releases created later in the loop are not in it.
            var latestReleaseByProjectChannel =
                releaseDocumentStore
                    .AsSystemRunner()
                    .GetLatestByProjectChannelQuery(projectsWithAutoCreateEnabled.Select(p => p.Id).ToArray())
                    .ToArray();

            // Returns a dictionary keyed by project id that the creator uses to look up each
            // project's process.
            var deploymentProcesses = await GetDeploymentProcessesForProjects(projectsWithAutoCreateEnabled,
                systemRunnerQueryExecutor,
                cancellationToken);

            var builtInFeed = await builtInPackageRepository.GetFeed(cancellationToken, systemRunnerQueryExecutor);

            // Create new releases...
            var autoCreateRelease = new AutomaticReleaseCreationReleaseCreator(new ReleaseAndRunbookSnapshotCreationVariableLoader(specialVariableCollector, tagTesterFactory, null, projectGroupDocumentStore, projectTemplateSnapshotLoader), loggerWithContext.ForContext<AutomaticReleaseCreationReleaseCreator>(),
                octopusPrincipal, spacePartition, packageId, packageVersion, channels, latestReleaseByProjectChannel, deploymentProcesses, projectIds => GetProjectSettings(systemRunnerQueryExecutor, projectIds),
                (MessageContracts.Features.Projects.Releases.ReleaseId[] ids) => systemRunnerQueryExecutor.LoadMany<Release, MessageContracts.Features.Projects.Releases.ReleaseId>(ids),
                (DeploymentProcessIdentifier[] ids) => systemRunnerQueryExecutor.LoadMany<DeploymentProcess, DeploymentProcessIdentifier>(ids), tagTesterFactory, queryExecutor, clock, selectedPackagesPassChannelRules);
            // Only this list drives the loop below; an empty list means nothing is created, and
            // only the count line is logged.
            var releasesToCreate = await autoCreateRelease.GetReleasesToCreate(projectsWithAutoCreateEnabled, cancellationToken);

            loggerWithContext.Information("Package upload will result in the creation of {ReleaseCount} release(s).", releasesToCreate.Count);

            foreach (var release in releasesToCreate)
            {
                // First throws if no loaded project matches the release's ProjectId, and since
                // this is outside CreateRelease's try, such a throw would end the loop and reach
                // the caller.
                var project = projectsWithAutoCreateEnabled.First(p => p.Id.ToProjectId() == release.ProjectId);

                // Channels are queried again for every release, so a project with two releases to
                // create is queried twice.
                var projectChannels = await channelDocumentStore.GetForProjectAsync(project.Id.ToProjectId(),
                    queryOptions: QueryOptions.AsSystemRunner(), cancellationToken);
                // Each creation is awaited fully, including event publishing and audit storage,
                // before the next release starts.
                await CreateRelease(packageId, packageVersion, project, projectChannels, release,
                    systemRunnerQueryExecutor, octopusPrincipal, builtInFeed, loggerWithContext, cancellationToken);
            }
        }
        
        /// <summary>
        /// Splits projects by persistence type. Database-persisted projects are fetched in one
        /// batched load. Every other project is fetched one by one, by a Git id when its path has a
        /// Git ref and otherwise by the database-derived id.
        /// </summary>
        private async Task<Dictionary<MessageContracts.Features.Projects.ProjectId, DeploymentProcess>> GetDeploymentProcessesForProjects(List<Project> projectsWithAutoCreateEnabled, IOctopusQueryExecutor asSystemRunner, CancellationToken ct)
        {
            var result = new Dictionary<MessageContracts.Features.Projects.ProjectId, DeploymentProcess>();

            // A lazy LINQ query, enumerated once by LoadManyAsync and again by Except below.
            var databasePersistedArcProjects =
                projectsWithAutoCreateEnabled.Where(p => p.PersistenceSettings.Type == PersistenceSettingsType.Database);
            var idsForDatabaseProjects = databasePersistedArcProjects
                .Select(p => DeploymentProcessDatabaseId.DeriveFromProjectId(p.Id.ToProjectId()));

            // The ids go into one batched load rather than one query per project.
            var deploymentProcessesFromDb = await asSystemRunner.LoadManyAsync<DeploymentProcess, DeploymentProcessIdentifier>(idsForDatabaseProjects, ct);
            foreach (var process in deploymentProcessesFromDb)
            {
                // Indexer assignment means a later process with the same ProjectId overwrites an
                // earlier one instead of throwing.
                result[process.ProjectId] = process;
            }


            // Except yields every project whose persistence type is not Database, whatever that
            // type is.
            var builtUsingVcsProjects = projectsWithAutoCreateEnabled.Except(databasePersistedArcProjects);

            foreach ( var vcsProject in builtUsingVcsProjects)
            {
                // For example, a project path with ProjectId P and GitRef "main" gives
                // DeploymentProcessGitId(P, "main"). A non-database project whose path has no Git
                // ref falls back to DeploymentProcessDatabaseId derived from its id.
                DeploymentProcessIdentifier id = vcsProject.ToProjectPath() is ProjectPathWithGitRef pathWithGitRef && pathWithGitRef.GitRef != null ? new DeploymentProcessGitId(pathWithGitRef.ProjectId, pathWithGitRef.GitRef) : DeploymentProcessDatabaseId.DeriveFromProjectId(vcsProject.Id.ToProjectId());
                // Each of these projects costs one awaited load, done sequentially.
                var vcsProcess = await currentDeploymentProcessDocumentStore.AsSystemRunner()
                    .GetAsync(id, ct);
                // The result is keyed by the project's own id and stored as whatever GetAsync
                // returned.
                result[vcsProject.Id.ToProjectId()] = vcsProcess;
            }

            return result;
        }

        /// <summary>
        /// Each batch of ids from BatchWithBlockSize(2000) becomes one query filtered with
        /// Contains. SelectMany concatenates the batches into a single array, so the Contains list
        /// in any one query stays bounded by the block size.
        /// </summary>
        private IReadOnlyList<DeploymentSettings> GetProjectSettings(IOctopusQueryExecutor asSystemRunner, MessageContracts.Features.Projects.ProjectId[] projectIds)
        {
            return projectIds.BatchWithBlockSize(2000).SelectMany(
                idBatch =>
                {
                    return asSystemRunner.Query<DeploymentSettings>().Where(ds => idBatch.Contains(ds.ProjectId))
                        .ToArray();
                }).ToArray();
        }

        /// <summary>
        /// Creates one release and records it. Because every exception is caught and logged here, a
        /// failure for one project lets NotifyPackagePushed carry on with the remaining releases.
        /// </summary>
        async Task CreateRelease(string packageId,
            IVersion packageVersion,
            Project project,
            IReadOnlyCollection<Channel> projectChannels,
            Release release,
            IOctopusQueryExecutor systemRunnerQueryExecutor,
            IOctopusPrincipalInternal octopusPrincipal,
            BuiltInFeed builtInFeed,
            ILogger loggerWithContext,
            CancellationToken cancellationToken)
        {
            try
            {
                // Projects with GitPersistenceSettings are referenced through their default
                // branch; all others through a DatabaseProjectReference.
                await releaseCreationFactory.FillAndCreateRelease(systemRunnerQueryExecutor,
                    project.PersistenceSettings is GitPersistenceSettings
                        ? GitProjectReference.ForDefaultBranch(project)
                        : new DatabaseProjectReference(project),
                    release,
                    cancellationToken);
                
                // Publishing and audit storage happen only after FillAndCreateRelease returns
                // without throwing, so a failed creation produces neither.
                var releaseCreatedEvent = new ReleaseCreatedEventV2(release.SpaceId, release.ProjectId, release.Id,
                    release.Version, octopusPrincipal.Id.ToUserId());
                await mediator.Publish(releaseCreatedEvent, cancellationToken);

                // The audit message links the project, the release version and the built-in feed,
                // and is attached to the release through ForModel.
                var eventBuilder = Event.Build(EventCategory.ReleaseCreated, spacePartition.Value.GetSpaceId<Event>())
                    .AppendReference(project.Name, project.Id)
                    .Append(" release ")
                    .AppendReference(release.Version, release.Id)
                    .Append(" was automatically created because package ")
                    .Append(packageId)
                    .Append(" was pushed to the ")
                    .AppendReference(builtInFeed.Name, builtInFeed.Id)
                    .Append(" feed")
                    .ForModel(release);

                await eventStore.StoreAsync(systemRunnerQueryExecutor, eventBuilder, cancellationToken);

                // This lookup runs after the release and events are stored; if no channel matches,
                // First throws, and the general catch below logs an error even though the release
                // already exists.
                var channel = projectChannels.First(c => c.Id.ToChannelId() == release.ChannelId);
                loggerWithContext.Information(
                    "Created release {Version} for project {ProjectName} ({ProjectId}) in channel {ChannelName} ({ChannelId}).",
                    release.Version, project.Name, project.Id, channel.Name, channel.Id);
            }
            catch (ReleaseCreationFailedException e)
            {
                // A ReleaseCreationFailedException is logged as a warning with the exception
                // attached.
                logger.Warning(e,
                    "Unable to automatically create a release for project {ProjectName} when package {PackageId} version {PackageVersion} was pushed to the built in feed for space {SpaceName}.",
                    project.Name, packageId, packageVersion, spacePartition.Value.Space.Name);
            }
            catch (DuplicateReleaseVersionException)
            {
                // A duplicate release version is logged as a warning without the exception object,
                // because the message already states the cause.
                logger.Warning(
                    "Unable to automatically create a release for project {ProjectName} when package {PackageId} version {PackageVersion} was pushed to the built in feed for space {SpaceName} as the versioning strategy resulted in a release version that already exists.",
                    project.Name, packageId, packageVersion, spacePartition.Value.Space.Name);
            }
            catch (Exception e)
            {
                // This catch comes after the two specific ones so they are matched first; anything
                // else is logged as an error and swallowed.
                logger.Error(e,
                    "Unable to automatically create a release for project {ProjectName} when package {PackageId} version {PackageVersion} was pushed to the built in feed for space {SpaceName}.",
                    project.Name, packageId, packageVersion, spacePartition.Value.Space.Name);
            }
        }
    }
}
