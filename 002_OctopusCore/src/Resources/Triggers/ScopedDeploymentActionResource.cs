/*
 * Abstract trigger action that adds deployment scope, namely an optional channel by id or name
 * plus tenant ids and tenant tags.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Resources.Triggers
{
    public abstract class ScopedDeploymentActionResource : TriggerActionResource
    {
        /// <summary>
        /// Both tenant collections are created here, so every derived action starts with empty,
        /// non-null tenant scope.
        /// </summary>
        protected ScopedDeploymentActionResource()
        {
            TenantTags = new ReferenceCollection();
            TenantIds = new ReferenceCollection<TenantId>();
        }

        public ChannelIdOrName? ChannelId { get; set; }
        public ReferenceCollection<TenantId> TenantIds { get; set; }
        public ReferenceCollection TenantTags { get; set; }
    }
}
