/*
 * Shared base for deployment trigger actions scoped by channel, tenants and tenant tags, with
 * optional variables. Constructors start with empty tenant collections, and the copy constructor
 * gives the copy its own tenant collections.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Octopus.Core.Resources.Triggers;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    public abstract class ScopedDeploymentAction : TriggerAction, IDeploymentTriggerAction
    {
        /// <summary>
        /// Message texts for callers that refuse tenant tags or variables on scheduled triggers.
        /// </summary>
        public const string TenantTagsNotSupported = "TenantTags are not supported yet on scheduled triggers";

        public const string VariablesNotSupported = "Variables are not supported yet on scheduled triggers";

        protected ScopedDeploymentAction(TriggerActionType actionType) : base(actionType)
        {
            TenantTags = new ReferenceCollection();
            TenantIds = new ReferenceCollection<TenantId>();
        }

        protected ScopedDeploymentAction(ScopedDeploymentAction source) : base(source)
        {
            ChannelId = source.ChannelId;
            TenantIds = new ReferenceCollection<TenantId>(source.TenantIds);
            TenantTags = new ReferenceCollection();
            TenantTags.AddRange(source.TenantTags);
            // ChannelId and Variables are assigned directly rather than rebuilt, unlike the two
            // tenant collections above.
            Variables = source.Variables;
        }

        public ChannelIdOrName? ChannelId { get; set; }

        [AuditRelatedCollection]
        public ReferenceCollection<TenantId> TenantIds { get; set; }

        /// <summary>
        /// Virtual, so derived actions can override how tenant tags and variables are exposed.
        /// </summary>
        public virtual ReferenceCollection TenantTags { get; set; }

        public virtual string? Variables { get; set; }
    }
}
