/*
 * Validates project-trigger commands whose action creates a release; commands with any other
 * action return at once. The channel must be given, must exist, and must belong to the command's
 * project. For feed or Git filters, no other trigger in the project that has the same filter kind
 * and a create-release action may use the same channel. Each failure throws DomainException with a
 * message naming the trigger.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Triggers;
using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace Octopus.Core.Features.ProjectTriggers.Validation
{
    public class CreateReleaseActionValidator : TriggerCommandValidator
    {
        IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerStore;

        public CreateReleaseActionValidator(IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
                                            IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerStore)
        {
            this.channelDocumentStore = channelDocumentStore;
            this.projectTriggerStore = projectTriggerStore;
        }

        public override async Task Validate(IProjectTriggerCommand command, CancellationToken ct)
        {
            // A null action or any other action type fails this pattern match and passes
            // validation untouched.
            if (!(command.Action is CreateReleaseActionResource commandAction))
                return;

            if (commandAction.ChannelId == null) throw new DomainException($"Trigger `{command.Name}` must have a valid channel reference.");

            // GetOrNullAsync returns null for an unknown channel id, which becomes a domain error
            // naming that id.
            var channel = await channelDocumentStore.GetOrNullAsync(commandAction.ChannelId.Value, ct);
            if (channel == null)
                throw new DomainException(
                    $"Trigger '{command.Name}' references a channel with identifier '{commandAction.ChannelId}' which does not exist.");

            // This stops a trigger in one project from creating releases through another project's
            // channel.
            if (channel.ProjectId != command.ProjectId)
                throw new DomainException($"Trigger '{command.Name}' references a channel contained in a different project.");

            // For feed or git triggers, we do not allow multiple channels with the same create release action.
            if (command.Filter?.FilterType == TriggerFilterType.FeedFilter)
            {
                // Runs only for feed filters, and the search covers only other feed triggers,
                // since the query uses the command's filter kind.
                var triggerWithChannelId = await TryGetExistingTriggerReferencingChannel(command, commandAction, ct);
                if (triggerWithChannelId != null)
                {
                    throw new DomainException(
                        $"Another external feed trigger '{triggerWithChannelId.Name}' references the channel: {channel.Name}. Please choose a different channel for this trigger.");
                }
            }
            else if (command.Filter?.FilterType == TriggerFilterType.GitFilter)
            {
                // The same check as for feed triggers, limited to Git triggers, with a message
                // that names Git instead.
                var triggerWithChannelId = await TryGetExistingTriggerReferencingChannel(command, commandAction, ct);
                if (triggerWithChannelId != null)
                {
                    throw new DomainException(
                        $"Another Git trigger '{triggerWithChannelId.Name}' references the channel: {channel.Name}. Please choose a different channel for this trigger.");
                }
            }
        }

        /// <summary>
        /// Returns the first other trigger in the command's project that has the same filter kind,
        /// a create-release action, and the same channel, or null if there is none. For a create
        /// command the cast gives null, so no id is excluded.
        /// </summary>
        async Task<ProjectTrigger> TryGetExistingTriggerReferencingChannel(IProjectTriggerCommand command,
                                                                           CreateReleaseActionResource commandAction,
                                                                           CancellationToken cancellationToken)
        {
            // The trigger being modified is excluded so that it does not conflict with itself.
            var projectTriggerIdBeingModified = (command as ModifyProjectTriggerCommand)?.Id.Value;

            // Project, excluded id, action kind and filter kind are applied in the store query.
            // command.Filter is non-null here because both callers run only after matching its
            // FilterType.
            var allTriggers = await projectTriggerStore.Query()
                .Where(t => t.ProjectId == command.ProjectId && t.Id != projectTriggerIdBeingModified)
                .FilterModelsByTriggerActionType(TriggerActionType.CreateRelease)
                .FilterModelsByTriggerFilterType(command.Filter.FilterType)
                .ToListAsync(cancellationToken);

            // The channel match is done in memory on the loaded list, through MatchesChannelId on
            // each trigger's action object.
            return allTriggers.Where(t => MatchesChannelId(t, commandAction.ChannelId))
                              .FirstOrDefault();
        }

        /// <summary>
        /// The stored action must be a CreateReleaseAction and its ChannelId must equal the
        /// command's. Any other action type never matches.
        /// </summary>
        static bool MatchesChannelId(ProjectTrigger projectTrigger, ChannelId channelId)
            => projectTrigger.Action is CreateReleaseAction createReleaseAction && createReleaseAction.ChannelId == channelId;
    }
}
