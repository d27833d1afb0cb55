/*
 * Trigger action that reports type CreateRelease; its optional channel id stays null unless set.
 */
using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace Octopus.Core.Resources.Triggers
{
    public class CreateReleaseActionResource : TriggerActionResource
    {
        public override TriggerActionType ActionType => TriggerActionType.CreateRelease;
        public ChannelId? ChannelId { get; set; }
    }
}
