/*
 * Typed GUID identifier for deployment target discovery step executions; without an argument it
 * gets a random Guid.NewGuid().
 */
using System;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Model.Executions.Ids;

public class DeploymentTargetDiscoveryStepExecutionId : GuidTinyType
{
    public DeploymentTargetDiscoveryStepExecutionId(Guid value)
        : base(value)
    {
    }

    public DeploymentTargetDiscoveryStepExecutionId()
        : base(Guid.NewGuid())
    {
    }
}
