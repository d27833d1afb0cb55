using System.Collections.Generic;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Resources.Triggers
{
    /// <summary>
    /// Runs a runbook, named by its id or chosen by runbook tags, in the given environments and
    /// tenants.
    /// </summary>
    public class RunRunbookActionResource : TriggerActionResource
    {
        public override TriggerActionType ActionType => TriggerActionType.RunRunbook;
        public string? RunbookId { get; set; }
        public List<TagCanonicalIdOrName>? RunbookTags { get; set; }
        public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; } = new();
        public ReferenceCollection<TenantId>? TenantIds { get; set; }
    }
}
