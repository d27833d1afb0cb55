/*
 * Holds the targets of an upgrade task and works out the effective restriction from them each time
 * RestrictedTo is read.
 */
using System;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.Orchestration.ServerTasks.Upgrade;

public class UpgradeTaskArguments
{
    string restrictedTo;

    public string RestrictedTo
    {
        get
        {
            // A stored value is returned only if CanBeRestrictedTo lists it. Otherwise an
            // environment id wins over a worker pool id: an unlisted value with both ids set reads
            // back as DeploymentTargets.
            if (BuiltInTasks.Upgrade.CanBeRestrictedTo().Contains(restrictedTo))
            {
                return restrictedTo;
            }
            if (EnvironmentId != null)
            {
                return "DeploymentTargets";
            }
            if (WorkerPoolId != null)
            {
                return "Workers";
            }
            return "Unlimited";
        }
        set => restrictedTo = value;
    }

    public DeploymentEnvironmentId EnvironmentId { get; set; }

    public WorkerPoolId WorkerPoolId { get; set; }

    public ReferenceCollection MachineIds { get; } = new();
}
