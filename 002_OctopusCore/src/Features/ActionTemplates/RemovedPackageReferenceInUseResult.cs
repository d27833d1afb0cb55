/*
 * Failed action update result holding the removed package usages it was given. The constructor
 * copies them into its own list, so later changes to the source are not reflected.
 */
using System.Collections.Generic;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.ActionTemplates;

public class RemovedPackageReferenceInUseResult : DeploymentActionUpdateResult
{
    public RemovedPackageReferenceInUseResult(string actionId, IEnumerable<ActionUpdateRemovedPackageUsage> usages) : base(actionId)
    {
        Usages = new List<ActionUpdateRemovedPackageUsage>(usages);
    }

    public ICollection<ActionUpdateRemovedPackageUsage> Usages { get; }

    public override bool IsSuccess => false;
}
