/*
 * Checks a trigger whose action deploys the latest release, and ignores commands with any other
 * action type. It first requires a destination environment and an existing project. It then picks
 * the lifecycle: the channel's when a channel is given and has one, otherwise the project's. The
 * destination must be allowed by that lifecycle's first phase. When the lifecycle has no phases,
 * the destination must instead be the lowest-SortOrder environment in the project's space. Every
 * failed check throws a DomainException.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Triggers;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.ProjectTriggers.Validation
{
    public class DeployLatestReleaseToEnvironmentActionValidator : TriggerCommandValidator
    {
        readonly IReadOnlyDocumentStore<Project, string> projectStore;
        readonly IReadOnlyDocumentStore<Channel, string> channelStore;
        readonly IReadOnlyDocumentStore<Lifecycle, string> lifecycleStore;
        readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentStore;

        public DeployLatestReleaseToEnvironmentActionValidator(IReadOnlyDocumentStore<Project, string> projectStore, IReadOnlyDocumentStore<Channel, string> channelStore, IReadOnlyDocumentStore<Lifecycle, string> lifecycleStore, IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentStore)
        {
            this.projectStore = projectStore;
            this.channelStore = channelStore;
            this.lifecycleStore = lifecycleStore;
            this.deploymentEnvironmentStore = deploymentEnvironmentStore;
        }

        public override async Task Validate(IProjectTriggerCommand command, CancellationToken ct)
        {
            // A command with a different action type returns without error.
            if (command.Action is not DeployLatestReleaseToEnvironmentActionResource commandAction)
                return;

            if (commandAction.EnvironmentId is null)
                throw new DomainException($"Trigger `{command.Name}` must have a valid destination environment reference.");

            // GetOrNullAsync lets a missing project surface as a DomainException carrying the
            // identifier, rather than whatever the store would do.
            var project = await projectStore.GetOrNullAsync(command.ProjectId.Value, ct);
            if (project == null)
                throw new DomainException($"Project with identifier '{command.ProjectId}' does not exist.");

            string lifecycleId;
            if (commandAction.ChannelId is not null)
            {
                var channel = await channelStore.GetOrNullAsync(commandAction.ChannelId.Value, ct);
                if (channel == null)
                    throw new DomainException($"Channel with identifier '{commandAction.ChannelId}' does not exist.");

                // A channel without its own lifecycle inherits the project's. For example, a
                // channel whose LifecycleId is null with a project lifecycle "L1" resolves to
                // "L1".
                lifecycleId = channel.LifecycleId?.Value ?? project.LifecycleId;
            }
            else
            {
                lifecycleId = project.LifecycleId;
            }

            var lifecycle = await lifecycleStore.GetOrNullAsync(lifecycleId, ct);
            if (lifecycle == null)
                throw new DomainException($"Lifecycle with identifier '{lifecycleId}' does not exist.");

            // A lifecycle with no phases stands for the default environment order in the project's
            // space. With environments Dev (SortOrder 0) and Test (SortOrder 1), only Dev is
            // accepted.
            if (lifecycle.Phases.Count == 0)
            {
                var firstEnvironment = deploymentEnvironmentStore.Query()
                    .Where(e => e.SpaceId == project.SpaceId)
                    .OrderBy(e => e.SortOrder)
                    .FirstOrDefault();

                // If the space has no environments, every destination is rejected and the message
                // names the first environment as "none".
                if (firstEnvironment == null || firstEnvironment.Id != commandAction.EnvironmentId.Value)
                    throw new DomainException($"The destination environment must be the first environment in the default lifecycle. The first environment is '{firstEnvironment?.Name ?? "none"}'.");
            }
            else
            {
                // Phases has at least one entry on this branch, so firstPhase is not null here.
                var firstPhase = lifecycle.Phases.FirstOrDefault();

                // The destination passes if the first phase lists it as an automatic or optional
                // target, or if that phase can target any environment.
                if (!firstPhase.AutomaticDeploymentTargets.Contains(commandAction.EnvironmentId)
                    && !firstPhase.OptionalDeploymentTargets.Contains(commandAction.EnvironmentId)
                    && !firstPhase.CanTargetAnyEnvironment)
                    throw new DomainException($"The destination environment must be in the first phase of the project lifecycle '{lifecycle.Name}'.");
            }
        }
    }
}
