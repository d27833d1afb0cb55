/*
 * A trigger action of the create-release type that records which channel a release should be
 * created in. Code builds it with a channel id, JSON deserialization uses the protected
 * parameterless constructor, and DeepClone copies the channel id onto a new instance.
 */
using Newtonsoft.Json;
using Octopus.Core.Features.Projects;
using Octopus.Core.Resources.Triggers;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    [GenerateIDeepCloneable]
    public partial class CreateReleaseAction : TriggerAction, IDeploymentTriggerAction
    {
        /// <summary>
        /// Used only by JSON deserialization, which sets ChannelId afterwards, so the constructor
        /// itself leaves it unset.
        /// </summary>
        [JsonConstructor]
        protected CreateReleaseAction() : base(TriggerActionType.CreateRelease)
        {
        }

        public CreateReleaseAction(ChannelId channelId) : base(TriggerActionType.CreateRelease)
        {
            ChannelId = channelId;
        }

        public ChannelId ChannelId { get; set; }

        protected CreateReleaseAction(CreateReleaseAction source) : base(source)
        {
            // The ChannelId reference is shared with the source, not cloned.
            ChannelId = source.ChannelId;
        }

        public override CreateReleaseAction DeepClone()
        {
            return new CreateReleaseAction(this);
        }
    }
}
