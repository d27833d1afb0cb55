/*
 * Marks an action update that failed because listed properties need a manual merge, and gives the
 * reason for each property.
 */
using System.Collections.Generic;

namespace Octopus.Core.Features.ActionTemplates;

public class ManualMergeRequiredResult : DeploymentActionUpdateResult
{
    public ManualMergeRequiredResult(string actionId, List<PropertyReason> reasons) : base(actionId)
    {
        Reasons = reasons;
    }

    public List<PropertyReason> Reasons { get; set; }

    public override bool IsSuccess => false;
}
