/*
 * Edits an existing release and saves it. It loads the release and its project and rejects the
 * edit if the project is disabled. It then changes the channel, version and notes on the release
 * in memory. Next it runs the package, git-resource, channel and custom-field rules against the
 * release's deployment-process snapshot and its loaded variables. Moving to another channel is
 * blocked only when the release already has deployments and some of its steps would stop running.
 * Both notifications are published before the release is written back, and the response is built
 * from the updated release.
 */
using System;
using Autofac.Features.Indexed;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Features.Variables;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.ReleaseMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Releases;
using Octopus.Core.Resources.Releases.Events;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.TinyTypes;
using Octopus.Variables;
using Serilog;

namespace Octopus.Core.Features.Projects.Releases
{
    public class ModifyReleaseCommandHandler : IHandleCommand<ModifyReleaseCommand, ModifyReleaseResponse>
    {
        private readonly IDocumentStore<Release, ReleaseId> releaseStore;
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        private readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        private readonly IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentDocumentStore;
        private readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore;
        /// <summary>
        /// A read-only view of the deployment-process store that the constructor picks by key.
        /// Handle and GetObsoleteActionNames both read the release's process snapshot from it.
        /// </summary>
        private readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> snapshotDeploymentProcessDocumentStore;
        private readonly IVariableLoader variableLoader;
        private readonly IReleaseNotesEvaluator releaseNotesEvaluator;
        private readonly IEventStore eventStore;
        private readonly IMediator mediator;
        private readonly ILogger logger;
        private readonly ValidateChannelRules validateChannelRules;
        /// <summary>
        /// Value is first read in Handle, after the channel, version and package steps have run, so
        /// the rule instance is created at that point.
        /// </summary>
        private readonly Lazy<GitResourceReferencesMustBeSpecifiedRule> gitResourceReferencesMustBeSpecifiedRule;
        private readonly BaseTagTesterFactory baseTagTesterFactory;

        public ModifyReleaseCommandHandler(IDocumentStore<Release, ReleaseId> releaseStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
            IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentDocumentStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore,
            IIndex<string, IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier>> snapshotDeploymentProcessDocumentStore,
            IVariableLoader variableLoader,
            IReleaseNotesEvaluator releaseNotesEvaluator,
            IEventStore eventStore,
            IMediator mediator,
            ILogger logger,
            ValidateChannelRules validateChannelRules,
            Lazy<GitResourceReferencesMustBeSpecifiedRule> gitResourceReferencesMustBeSpecifiedRule,
            BaseTagTesterFactory baseTagTesterFactory)
        {
            this.releaseStore = releaseStore;
            this.projectDocumentStore = projectDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            this.deploymentDocumentStore = deploymentDocumentStore;
            this.runbookProcessStore = runbookProcessStore;
            // The Autofac keyed index returns the store registered under "Database", and
            // AsReadOnly gives the handler a read-only interface to it.
            this.snapshotDeploymentProcessDocumentStore = snapshotDeploymentProcessDocumentStore["Database"].AsReadOnly();
            this.variableLoader = variableLoader;
            this.releaseNotesEvaluator = releaseNotesEvaluator;
            this.eventStore = eventStore;
            this.mediator = mediator;
            this.logger = logger;
            this.validateChannelRules = validateChannelRules;
            this.gitResourceReferencesMustBeSpecifiedRule = gitResourceReferencesMustBeSpecifiedRule;
            this.baseTagTesterFactory = baseTagTesterFactory;
        }

        public async Task<ModifyReleaseResponse> Handle(ModifyReleaseCommand command, CancellationToken cancellationToken)
        {
            var release = await releaseStore.GetAsync(command.Id, cancellationToken);
            var project = await projectDocumentStore.GetAsync(release.ProjectId.Value, cancellationToken);

            if (project.IsDisabled)
            {
                throw new DomainException("The project is disabled, so releases cannot be modified");
            }

            // The check runs before ChangeChannelId, so EnsureStepsAreValidInNewChannel still sees
            // release.ChannelId as the current channel and compares it with the requested one.
            if (release.ChannelId != command.ChannelId)
            {
                await EnsureStepsAreValidInNewChannel(release, command.ChannelId, cancellationToken);
                release.ChangeChannelId(command.ChannelId);
            }

            if (command.Version != release.Version)
            {
                // The version stored is the value ResolveVersion returns for this project's
                // releases, which can differ from command.Version as sent.
                var resolvedVersion = await ReleaseNumberValidationRule.ResolveVersion(releaseStore.AsReadOnly(), release.ProjectId, command.Version, cancellationToken);
                release.ChangeVersion(resolvedVersion);
            }

            // The notes are replaced every time, even when they are unchanged. Variable evaluation
            // on them happens later, in EvaluateVariablesInReleaseNotesRule.Apply.
            release.ChangeReleaseNotes(command.ReleaseNotes);

            // The channel is loaded after any channel change, so every rule below checks against
            // the new channel.
            var channel = await channelDocumentStore.GetAsync(release.ChannelId.Value, cancellationToken);
            // The process comes from the snapshot the release refers to, not from the project's
            // current process.
            var deploymentProcess = await snapshotDeploymentProcessDocumentStore.GetAsync(release.ProjectDeploymentProcessSnapshotId, cancellationToken);
            var variables = await variableLoader.LoadForRelease(release, cancellationToken);
            // The same variable set is wrapped read-only here and passed as-is to the git rule and
            // to notes evaluation.
            ReleasePackageVersionsMustBeSpecifiedRule.CheckAndApplyToRelease(command.SelectedPackages, release, channel, deploymentProcess, new ReadOnlyVariableCollection(variables), baseTagTesterFactory, logger);
            
            await gitResourceReferencesMustBeSpecifiedRule.Value.CheckAndApplyToRelease(
                project,
                deploymentProcess,
                release,
                channel,
                command.SelectedGitResources,
                variables,
                cancellationToken);

            await validateChannelRules.Validate(
                command.IgnoreChannelRules ?? false,
                project,
                release,
                channel,
                deploymentProcess,
                cancellationToken
            );

            // This runs after the package and git rules have already applied their changes to the
            // release in memory. If it throws, nothing has been published or saved yet.
            ReleaseChannelBelongsToProjectRule.Check(release, channel);

            EvaluateVariablesInReleaseNotesRule.Apply(release, variables, releaseNotesEvaluator);

            // A null CustomFields value keeps the existing fields. A non-null value must pass the
            // channel's required-field check before it replaces them.
            if (command.CustomFields != null)
            {
                ReleaseMustHaveRequiredCustomFieldsRule.Validate(command.CustomFields, channel);
                release.ChangeCustomFields(command.CustomFields);
            }

            // Both notifications go out before releaseStore.Update runs.
            await PublishEvents(release, project, cancellationToken);

            await releaseStore.Update(release, cancellationToken);

            return new ModifyReleaseResponse(release.ToReleaseResource());
        }

        /// <summary>
        /// A release with no deployments can move to any channel without this check. For a deployed
        /// release, the move is rejected if any step would be skipped.
        /// </summary>
        private async Task EnsureStepsAreValidInNewChannel(Release release, ChannelId newChannelId, CancellationToken cancellationToken)
        {
            if (!IsDeployed(release))
            {
                return;
            }

            // Example: moving from channel A to B. A step scoped to {A} is reported. A step scoped
            // to {A, B} is not. A step with no channels is not reported, because Contains(A) is
            // false for it.
            var actionNames = await GetObsoleteActionNames(release.ChannelId, newChannelId, release.ProjectDeploymentProcessSnapshotId, cancellationToken);

            if (actionNames.None())
            {
                return;
            }

            // The step names arrive already wrapped in backticks, so the message reads like
            // "step(s) `Deploy`, `Smoke test`".
            throw new DomainException(
                $"The release `{release.Version}` currently contains deployments with step(s)" +
                $" {string.Join(", ", actionNames)} that would be skipped due to the updated channel." +
                " Please select a different channel or delete and recreate this release.");
        }

        private async Task<string[]> GetObsoleteActionNames(ChannelId currentChannelId,
            ChannelId newChannelId,
            DeploymentProcessIdentifier projectDeploymentProcessSnapshotId,
            CancellationToken cancellationToken)
        {
            // "model" here means the release's current channel and "resource" means the requested
            // one. Both are converted the same way, so they can be compared with the actions'
            // channel lists.
            var modelChannelIdOrName = currentChannelId.Value.ToChannelIdOrName();
            var resourceChannelIdOrName = newChannelId.Value.ToChannelIdOrName();

            var deploymentProcess = await snapshotDeploymentProcessDocumentStore.GetAsync(projectDeploymentProcessSnapshotId, cancellationToken);
            
            // Only enabled actions from the resolved process are considered. An action is obsolete
            // when it runs in the current channel and does not run in the new one.
            return deploymentProcess.GetAllResolvedEnabledActions()
                .Where(action => action.Channels.Contains(modelChannelIdOrName))
                .Where(action => !action.Channels.Contains(resourceChannelIdOrName))
                .Select(step => "`" + step.Name + "`")
                .ToArray();
        }

        private bool IsDeployed(Release model)
        {
            // This counts every deployment of the release through a synchronous query. Any count
            // above zero makes the release count as deployed.
            return deploymentDocumentStore.Query().Count(d => d.ReleaseId == model.Id) > 0;
        }

        private async Task PublishEvents(Release release, Project project, CancellationToken cancellationToken)
        {
            // The mediator notification carries only the release and space ids.
            var releaseModifiedEvent = new ReleaseModifiedEvent(release.Id, release.SpaceId);
            await mediator.Publish(releaseModifiedEvent, cancellationToken);
            
            // Builds an audit entry in the release's space that reads "<project name> release
            // <version> was modified". The project and version are linked to their ids, and the
            // entry is attached to the release model.
            var evt = Event.Build(EventCategory.Modified, release.SpaceId)
                .AppendReference(project.Name, project.Id)
                .Append(" release ")
                .AppendReference(release.Version, release.Id)
                .Append(" was modified")
                .ForModel(release);
            await eventStore.StoreAsync(evt, cancellationToken);
        }
    }
}
