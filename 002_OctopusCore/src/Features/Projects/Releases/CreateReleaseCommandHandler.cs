/*
 * Creates a release for a project: it checks the request against the project, its version control
 * state, its templates and its channel, then snapshots the deployment process and variables,
 * resolves package versions and build information, stores the release and announces it. Handle
 * drives the whole path, and each private helper covers one stage, stopping creation by throwing
 * DomainException or DomainValidationException. The command's VersionControlReference is shared
 * mutable state. ValidateAndUpdateGitRefOnCommand rewrites it with the resolved ref and commit
 * before ToProjectPath reads it, so that order must hold. The snapshotted process returned by
 * CreateProjectSnapshots feeds the later package, git resource and channel rules, and the scoped
 * variables feed build information and release notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using FluentValidation.Results;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Variables;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Mapping.Mappings.ReleaseMappings;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources.Releases.Events;
using Octopus.Core.Security;
using Octopus.Data;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.BuildInformation;
using CalvaDor.MessageContracts.Features.IssueTrackers;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Git;
using Octopus.Variables;
using Octopus.Variables.Special;
using Serilog;

namespace Octopus.Core.Features.Projects.Releases
{
    using DeploymentSettings = Octopus.Core.Model.Projects.DeploymentSettings;
    /// <summary>
    /// Handler for CreateReleaseCommand that holds only injected collaborators and no per-request
    /// state, so each call to Handle works only from the command and the stores.
    /// </summary>
    internal class CreateReleaseCommandHandler : IHandleCommand<CreateReleaseCommand, CreateReleaseResponse>
    {
        private readonly IMediator mediator;
        private readonly IDocumentStore<Release, ReleaseId> releaseStore;
        private readonly IDocumentStore<Project, string> projectDocumentStore;
        private readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        private readonly IReadOnlyDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore;
        /// <summary>
        /// Read-only view of the store registered under the "Database" key, used to read back the
        /// process snapshot that a release points to.
        /// </summary>
        private readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> snapshotDeploymentProcessDocumentStore;
        /// <summary>
        /// The process as currently defined for the project, checked for process template
        /// parameters before any snapshot is taken.
        /// </summary>
        private readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore;
        private readonly IOctopusQueryExecutor queryExecutor;
        private readonly IVariableLoader variableLoader;
        private readonly IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;
        private readonly IReleaseBuildInformationCalculator releaseBuildInformationCalculator;
        private readonly IReleaseNotesEvaluator releaseNotesEvaluator;
        private readonly IEventStore eventStore;
        private readonly IOctopusPrincipalProvider octopusPrincipalProvider;
        /// <summary>
        /// Lazy, so the git repository factory is resolved only when a version controlled project
        /// reaches ValidateAndUpdateGitRefOnCommand.
        /// </summary>
        private readonly Lazy<IGitRepositoryFactory> gitProjectRepositoryFactory;
        private readonly Lazy<GitResourceReferencesMustBeSpecifiedRule> gitResourceReferencesMustBeSpecifiedRule;
        private readonly ILogger logger;
        /// <summary>
        /// Builds a snapshotter around a given query executor; CreateProjectSnapshots passes it one
        /// with all permissions.
        /// </summary>
        private readonly SnapshotSnapshotter.Factory snapshotSnapshotterFactory;
        private readonly GitCommitMustBeReachableFromGitReference gitCommitMustBeReachableFromGitReference;
        private readonly ValidateChannelRules validateChannelRules;
        private readonly TagTesterFactory tagTesterFactory;
        private readonly ProcessTemplateStepValidator processTemplateStepValidator;

        private readonly ProjectTemplateParameterValidator
            projectTemplateParameterValidator;

        public CreateReleaseCommandHandler(IMediator mediator,
                                           IDocumentStore<Release, ReleaseId> releaseStore,
                                           IDocumentStore<Project, string> projectDocumentStore,
                                           IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
                                           IReadOnlyDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore,
                                           IIndex<string, IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier>> snapshotDeploymentProcessDocumentStore,
                                           IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore,
                                           IOctopusQueryExecutor queryExecutor,
                                           SnapshotSnapshotter.Factory snapshotSnapshotterFactory,
                                           IVariableLoader variableLoader,
                                           IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader,
                                           IReleaseBuildInformationCalculator releaseBuildInformationCalculator,
                                           IReleaseNotesEvaluator releaseNotesEvaluator,
                                           IEventStore eventStore,
                                           IOctopusPrincipalProvider octopusPrincipalProvider,
                                           Lazy<IGitRepositoryFactory> gitProjectRepositoryFactory,
                                           Lazy<GitResourceReferencesMustBeSpecifiedRule> gitResourceReferencesMustBeSpecifiedRule,
                                           ILogger logger,
                                           GitCommitMustBeReachableFromGitReference gitCommitMustBeReachableFromGitReference,
                                           ValidateChannelRules validateChannelRules,
                                           TagTesterFactory tagTesterFactory,
                                           ProcessTemplateStepValidator processTemplateStepValidator,
                                           ProjectTemplateParameterValidator projectTemplateParameterValidator)
        {
            this.mediator = mediator;
            this.releaseStore = releaseStore;
            this.projectDocumentStore = projectDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            this.deploymentSettingsDocumentStore = deploymentSettingsDocumentStore;
            // Picks the implementation keyed "Database" from the Autofac index and keeps only its
            // read-only form, since this handler only reads processes through it.
            this.snapshotDeploymentProcessDocumentStore = snapshotDeploymentProcessDocumentStore["Database"].AsReadOnly();
            this.currentDeploymentProcessDocumentStore = currentDeploymentProcessDocumentStore;
            this.queryExecutor = queryExecutor;
            this.snapshotSnapshotterFactory = snapshotSnapshotterFactory;
            this.variableLoader = variableLoader;
            this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
            this.releaseBuildInformationCalculator = releaseBuildInformationCalculator;
            this.releaseNotesEvaluator = releaseNotesEvaluator;
            this.eventStore = eventStore;
            this.octopusPrincipalProvider = octopusPrincipalProvider;
            this.gitProjectRepositoryFactory = gitProjectRepositoryFactory;
            this.gitResourceReferencesMustBeSpecifiedRule = gitResourceReferencesMustBeSpecifiedRule;
            this.logger = logger;
            this.gitCommitMustBeReachableFromGitReference = gitCommitMustBeReachableFromGitReference;
            this.validateChannelRules = validateChannelRules;
            this.tagTesterFactory = tagTesterFactory;
            this.processTemplateStepValidator = processTemplateStepValidator;
            this.projectTemplateParameterValidator = projectTemplateParameterValidator;
        }

        public async Task<CreateReleaseResponse> Handle(CreateReleaseCommand command, CancellationToken cancellationToken)
        {
            // Disabled projects are rejected before any git, template or channel work.
            var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);

            if (project.IsDisabled)
                throw new DomainException("The project is disabled, so releases cannot be created");

            // Must run before ToProjectPath. For git projects it overwrites
            // command.VersionControlReference with the resolved ref and commit, and the project
            // path below is built from that commit.
            await ValidateAndUpdateGitRefOnCommand(project, command, cancellationToken);

            var projectPath = ToProjectPath(command.ProjectId, command.VersionControlReference);
            var projectReference = ProjectReference.FromProjectPath(project, projectPath);

            // Both template checks run against the project as resolved at that path, before
            // channel lookup and id allocation.
            await ValidateProcessTemplateUsageParameters(projectReference, cancellationToken);
            await ValidateTemplatedProjectParameters(projectReference, cancellationToken);

            // A null ChannelId falls back to a channel chosen from the project's own channels.
            var channel = await LoadChannelOrFindGoodDefault(command.ChannelId, project, cancellationToken);

            // Resolves the release number against the project's existing releases, through a
            // read-only view of the release store.
            var version = await ReleaseNumberValidationRule.ResolveVersion(releaseStore.AsReadOnly(),
                command.ProjectId,
                command.Version,
                cancellationToken);

            // Settings are keyed by project and git ref when the path carries a git ref, and
            // otherwise by the id derived from the project id, so version controlled projects read
            // their settings at the pinned commit.
            var deploymentSettings = await deploymentSettingsDocumentStore.GetAsync(
                projectPath switch
                {
                    ProjectPathWithGitRef projectPathWithGitRef =>
                        new DeploymentSettingsGitId(projectPathWithGitRef.ProjectId, projectPathWithGitRef.GitRef),
                    _ =>
                        DeploymentSettingsDatabaseId.DeriveFromProjectId(project.Id.ToProjectId())
                },
                cancellationToken);

            // Treats a null timestamp, or one no later than a day after DateTimeOffset.MinValue,
            // as unset. A default(DateTimeOffset) therefore becomes null, while any ordinary
            // timestamp is kept as given.
            var assembled = command.Assembled switch
            {
                { } a when a > DateTimeOffset.MinValue.AddDays(1) => (DateTimeOffset?)a,
                _ => null
            };

            // A snapshot reference is recorded only when a GitRef is present, which the git
            // validation allows only for version controlled projects. The commit values copied
            // here are the resolved ones.
            var versionControlReference = command.VersionControlReference switch
            {
                { GitRef: not null } c => new SnapshotGitReference
                {
                    GitRef = c.GitRef,
                    GitCommit = c.GitCommit,
                    VariablesGitCommit = c.VariablesGitCommit,
                },
                _ => null
            };

            // The id is allocated only after all the validations above have passed.
            var releaseId = await releaseStore.AllocateId(cancellationToken);

            var newRelease =
                new Release(
                    releaseId,
                    command.SpaceId,
                    command.ProjectId,
                    channel.Id.ToChannelId(),
                    version,
                    deploymentSettings.ToReleaseDeploymentSettings(),
                    assembled,
                    command.ReleaseNotes,
                    versionControlReference);

            // Required custom fields are checked against the channel before any are applied; an
            // empty set skips ChangeCustomFields.
            ReleaseMustHaveRequiredCustomFieldsRule.Validate(command.CustomFields, channel);

            if (command.CustomFields.Count > 0)
            {
                newRelease.ChangeCustomFields(command.CustomFields);
            }

            // Snapshots the process and variables onto newRelease and returns the snapshotted
            // deployment process. The package, git resource and channel rules below check that
            // process rather than the current one.
            var deploymentProcess = await CreateProjectSnapshots(newRelease, projectReference, cancellationToken);

            // This collection is wrapped as a ReadOnlyVariableCollection for package version
            // resolution, passed as is to the git resource rule, and later scoped for build
            // information and release notes.
            var variables = await variableLoader.LoadForRelease(newRelease, cancellationToken);

            // Applies the selected package versions to the release, using the channel, the
            // snapshotted process and the variables.
            ReleasePackageVersionsMustBeSpecifiedRule.CheckAndApplyToRelease(command.SelectedPackages,
                newRelease,
                channel,
                deploymentProcess,
                new ReadOnlyVariableCollection(variables),
                tagTesterFactory,
                logger);

            await gitResourceReferencesMustBeSpecifiedRule.Value.CheckAndApplyToRelease(project,
                deploymentProcess,
                newRelease,
                channel,
                command.SelectedGitResources,
                variables,
                cancellationToken);

            // A null IgnoreChannelRules counts as false, so channel rules are enforced unless the
            // caller opts out.
            await validateChannelRules.Validate(command.IgnoreChannelRules ?? false,
                project,
                newRelease,
                channel,
                deploymentProcess,
                cancellationToken);

            // ensure the channel provided hasn't been tampered with
            ReleaseChannelBelongsToProjectRule.Check(newRelease, channel);

            // The scope covers the project, the channel, each enabled package step id, disabled
            // items, the release context and the current user, so only variables that match this
            // release are selected.
            var builder = new ScopeSpecificationBuilder()
                          .Set(ScopeField.Project, new ScopeValue(newRelease.ProjectId.Value))
                          .Set(ScopeField.Channel, new ScopeValue(newRelease.ChannelId.Value))
                          .Set(ScopeField.Step,
                              new ScopeValue(deploymentProcess.GetEnabledPackageActions().Select(p => p.Id).ToArray()))
                          .Set(ScopeField.IncludeDisabled, new ScopeValue(true.ToString()))
                          .Set(ScopeField.IsRelease, new ScopeValue(true.ToString()))
                          .SetUser();

            // Scope the variables for the release.
            var scenario = new ScopeScenario(builder);
            // The later rules receive this scoped result, and the work items variable added by
            // EvaluateVariablesInReleaseNotesRule goes into it.
            var scopedVariables = variables.Select(scenario, tagTesterFactory);

            // Build information must be set first, because EvaluateVariablesInReleaseNotesRule
            // reads newRelease.BuildInformation to collect work items.
            await ApplyBuildInformationToRelease(newRelease, scopedVariables, project, cancellationToken);
            EvaluateVariablesInReleaseNotesRule.Apply(newRelease, scopedVariables, releaseNotesEvaluator);
            // The release is stored only after every check and evaluation above has succeeded; an
            // exception thrown earlier means Add is never reached.
            await releaseStore.Add(newRelease, cancellationToken);

            // Events are published only once Add has completed.
            await PublishEvents(newRelease, project, cancellationToken);

            return new CreateReleaseResponse(newRelease.ToReleaseResource());
        }

        /// <summary>
        /// Enforces the version control rules and normalises the command's reference in place.
        /// Non-git projects must not supply a GitRef or GitCommit. Git projects must supply a
        /// GitRef, which is resolved against the project's repository, and the commit defaults to
        /// that ref's target.
        /// </summary>
        async Task ValidateAndUpdateGitRefOnCommand(Project project, CreateReleaseCommand command, CancellationToken cancellationToken)
        {
            var vcsReference = command.VersionControlReference;
            if (project.PersistenceSettings is not GitPersistenceSettings gitSettings)
            {
                // A reference object with both GitCommit and GitRef null is still accepted here.
                if (vcsReference != null && (vcsReference.GitCommit != null || vcsReference.GitRef != null))
                    throw new DomainException("Unexpected VersionControlReference provided. Please remove this value or enable version control on this project.");

                return;
            }

            // From here on the project is version controlled and a GitRef is mandatory.
            if (vcsReference?.GitRef == null)
                throw new DomainException("Creating a release for a version controlled process requires GitRef to be set on VersionControlReference.");

            // Rejects a VariablesGitCommit only when both values are non-blank and differ. For
            // example, abc with abc passes, abc with def throws, and a blank value on either side
            // passes.
            if (!string.IsNullOrWhiteSpace(vcsReference.VariablesGitCommit) && !string.IsNullOrWhiteSpace(vcsReference.GitCommit) && !vcsReference.VariablesGitCommit.Equals(vcsReference.GitCommit))
                throw new DomainException("Can not set a value for VariablesGitCommit when creating a release.");

            var repository = await gitProjectRepositoryFactory.Value.GetOrCreate(project.Id.ToProjectId(), cancellationToken);

            // Resolves the requested ref into a validated reference and the commit it points to.
            var validatedGitRef = await repository.ResolveGitRef(vcsReference.GitRef, cancellationToken);

            var commit = validatedGitRef.Target;

            // An explicit commit overrides the ref's target, but it must be reachable from that
            // ref.
            if (!string.IsNullOrEmpty(vcsReference.GitCommit))
            {
                commit = vcsReference.GitCommit.ToGitCommit();
                await gitCommitMustBeReachableFromGitReference.Check(project, repository, commit, validatedGitRef.Reference, cancellationToken);
            }

            // Update the vcsReference to reflect the reference we used.
            vcsReference.GitRef = validatedGitRef.Reference.Value;
            // The command now carries the resolved reference and a concrete commit; ToProjectPath
            // and the snapshot reference in Handle read these values.
            vcsReference.GitCommit = commit.Value;

            // if the projects variables are in git, we need to set the variable commit to guarantee they are the same.
            if (gitSettings.ConversionState?.VariablesAreInGit == true)
            {
                // For projects whose variables are in git, the variables commit is set to the
                // process commit, replacing any matching value sent by the caller.
                vcsReference.VariablesGitCommit = commit.Value;
            }
        }

        /// <summary>
        /// Returns the requested channel. For a null id it picks one from the project's channels:
        /// no channels throws, two or more defaults throws, exactly one default is used, and with
        /// no default the first channel in the returned list is used.
        /// </summary>
        async Task<Channel> LoadChannelOrFindGoodDefault(
            ChannelId channelId,
            Project project,
            CancellationToken cancellationToken)
        {
            if (channelId != null)
            {
                return await channelDocumentStore.GetAsync(channelId.Value, cancellationToken);
            }

            var allChannels = await channelDocumentStore.GetForProjectAsync(project.Id.ToProjectId(), cancellationToken);
            var defaultChannels = allChannels.Where(c => c.IsDefault).ToList();

            if (!allChannels.Any() || defaultChannels.Count > 1)
            {
                throw new DomainException(
                    "A channelId must be provided for a release when more than one exists for that project and no default channel has been specified.");
            }

            // For channels A and B with B as the default, B is returned; with neither as the
            // default, A is returned.
            return defaultChannels.Count == 1 ? defaultChannels[0] : allChannels[0];
        }

        /// <summary>
        /// Validates the process template steps of the current deployment process at the
        /// reference's process id, and throws DomainValidationException carrying the validation
        /// result.
        /// </summary>
        async Task ValidateProcessTemplateUsageParameters(
            ProjectReference projectReference,
            CancellationToken cancellationToken)
        {
            var deploymentProcess =
                await currentDeploymentProcessDocumentStore.GetAsync(projectReference.DeploymentProcessId,
                    cancellationToken);
            var validationResult =
                await processTemplateStepValidator.Validate(deploymentProcess, cancellationToken);
            if (!validationResult.IsValid)
                throw new DomainValidationException(validationResult);
        }

        /// <summary>
        /// Only templated projects are checked: the template version chosen by the upgrade
        /// constraint is loaded, and the project's parameters are validated against it.
        /// </summary>
        async Task ValidateTemplatedProjectParameters(
            ProjectReference projectReference,
            CancellationToken cancellationToken)
        {
            if (projectReference.Project.ProjectTemplateDetails != null)
            {
                var snapshot = await projectTemplateSnapshotLoader.LoadProjectTemplateVersionResolvedByUpgradeConstraint(projectReference, cancellationToken);
                await projectTemplateParameterValidator.Validate(projectReference, snapshot, cancellationToken);
            }
        }

        /// <summary>
        /// Takes the snapshots that pin the release to the process, the process template variable
        /// sets and the variable sets, records the template version for templated projects, then
        /// saves the project.
        /// </summary>
        async Task<DeploymentProcess> CreateProjectSnapshots(Release release,
                                                             ProjectReference projectReference,
                                                             CancellationToken cancellationToken)
        {
            // The snapshotter gets an all-permission executor, so the queries it makes while
            // snapshotting are not limited by the caller's permissions.
            var snapshotter = snapshotSnapshotterFactory(queryExecutor.AsUserWithAllPermissions());
            var snapshotDeploymentProcess = await snapshotter.SnapshotDeploymentProcess(release,
                projectReference,
                cancellationToken);

            // The process template variable set snapshot ids are stored on the release itself.
            release.ProcessTemplateVariableSetSnapshotIds =
                await snapshotter.SnapshotProcessTemplateVariableSetsForDeploymentProcess(projectReference,
                    cancellationToken);

            await snapshotter.SnapshotVariableSets(projectReference, release, cancellationToken);
            if (projectReference.Project.ProjectTemplateDetails != null)
            {
                // Resolves the same template version as ValidateTemplatedProjectParameters, by
                // upgrade constraint, and stores the slug plus that version as the release's
                // template id.
                var templateVersion = await projectTemplateSnapshotLoader.LoadProjectTemplateVersionResolvedByUpgradeConstraint(projectReference, cancellationToken);
                var newSnapshotId = new ProjectTemplateVersionIdentifier(projectReference.Project.ProjectTemplateDetails.Slug, templateVersion.Version);
                release.ChangeProjectTemplateVersionId(newSnapshotId);
            }

            // Saves projectReference.Project with all permissions once the snapshots have been
            // taken.
            await projectDocumentStore.AsUserWithAllPermissions().Update(projectReference.Project, cancellationToken);
            return snapshotDeploymentProcess;
        }
        
        /// <summary>
        /// Computes package build information from the release's snapshotted process rather than
        /// the current one, using only enabled package steps, the selected package versions and the
        /// scoped variables.
        /// </summary>
        async Task ApplyBuildInformationToRelease(
            Release model,
            VariableCollection releaseVariables,
            Project project,
            CancellationToken cancellationToken)
        {
            var deploymentProcess =
                await snapshotDeploymentProcessDocumentStore.GetAsync(model.ProjectDeploymentProcessSnapshotId,
                    cancellationToken);
            var enabledPackageSteps = deploymentProcess.GetEnabledPackageActions();

            var result =
                releaseBuildInformationCalculator.DetermineBuildInformation(queryExecutor,
                    project,
                    model.Version,
                    model.SelectedPackages,
                    enabledPackageSteps,
                    releaseVariables);

            // A failure result stops creation with all its errors joined one per line. Any other
            // result is cast to the success type, so a result of another kind would fail at the
            // cast.
            if (result is IFailureResult failureResult)
                throw new DomainException(string.Join(Environment.NewLine, failureResult.Errors));

            model.ChangeBuildInformation(((ISuccessResult<List<ReleasePackageVersionBuildInformation>>)result).Value);
        }

        /// <summary>
        /// Publishes a ReleaseEvent and a ReleaseCreatedEventV2 carrying the acting user through
        /// the mediator, then stores an event reading like "Web release 1.2.0 was created", with
        /// references to both the project and the release.
        /// </summary>
        async Task PublishEvents(Release newRelease, Project project, CancellationToken cancellationToken)
        {
            await mediator.Publish(new ReleaseEvent(ReleaseEventType.ReleaseCreated, newRelease.Id), cancellationToken);
            var releaseCreatedEvent = new ReleaseCreatedEventV2(newRelease.SpaceId,
                newRelease.ProjectId,
                newRelease.Id,
                newRelease.Version,
                octopusPrincipalProvider.UserId);
            await mediator.Publish(releaseCreatedEvent, cancellationToken);

            var eventModel = Event.Build(EventCategory.Created, newRelease.SpaceId)
                                  .AppendReference(project.Name, project.Id)
                                  .Append(" release ").AppendReference(newRelease.Version, newRelease.Id)
                                  .Append(" was created")
                                  .ForModel(newRelease);

            await eventStore.StoreAsync(eventModel, cancellationToken);
        }

        /// <summary>
        /// Static and needs no handler state. Any supplied reference yields a path at its
        /// GitCommit, which after ValidateAndUpdateGitRefOnCommand holds the resolved commit;
        /// otherwise it returns the plain project path.
        /// </summary>
        public static ProjectPath ToProjectPath(ProjectId projectId, SnapshotGitReferenceResource? versionControlReference)
        {
            if(versionControlReference is not null)
            {
                (ProjectId, GitRef) projectPath = (projectId, versionControlReference.GitCommit.ToGitCommit());
                return projectPath.ToProjectPath();
            }
            return projectId.ToProjectPath();
        }
    }
}
