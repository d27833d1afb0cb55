/*
 * Upgrade-script copies of project trigger actions. The base class records an action type that
 * each subclass fixes in its constructor, and keeps it out of serialized JSON. Scoped deployment
 * actions add a channel, tenants, tenant tags and variables, and the two concrete actions add
 * their environment targets.
 */
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.UpgradeScripts.Helpers
{
    public abstract class TriggerAction
    {
        protected TriggerAction(TriggerActionType actionType)
        {
            ActionType = actionType;
        }

        [JsonIgnore]
        public TriggerActionType ActionType { get; }
    }

    public abstract class ScopedDeploymentAction : TriggerAction
    {
        /// <summary>
        /// Both reference collections are created here and have no setter, so a new action always
        /// starts with empty, non-null collections.
        /// </summary>
        protected ScopedDeploymentAction(TriggerActionType actionType) : base(actionType)
        {
            TenantTags = new ReferenceCollection();
            TenantIds = new ReferenceCollection();
        }
        public string? ChannelId { get; set; }
        public ReferenceCollection TenantIds { get; }
        public ReferenceCollection TenantTags { get; }
        public string? Variables { get; set; }
    }

    public class DeployLatestReleaseAction : ScopedDeploymentAction
    {
        /// <summary>
        /// Defaults to true when the JSON does not set it.
        /// </summary>
        public bool ShouldRedeployWhenReleaseIsCurrent { get; set; } = true;

        public DeployLatestReleaseAction() : base(TriggerActionType.DeployLatestRelease)
        {
        }

        public string? SourceEnvironmentId { get; set; }
        public string DestinationEnvironmentId { get; set; }
    }

    public class DeployNewReleaseAction : ScopedDeploymentAction
    {
        public DeployNewReleaseAction() : base(TriggerActionType.DeployNewRelease)
        {
        }

        public string EnvironmentId { get; set; }
    }
}
