/*
 * Typed GUID identifier for wait-for-guidance interruption executions; the parameterless
 * constructor passes SequentialGuidValueGenerator.Single() to the Guid overload.
 */
using System;
using Octopus.Data.Model;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Model.Executions.Ids;

public class WaitForGuidanceInterruptionExecutionId : GuidTinyType
{
    public WaitForGuidanceInterruptionExecutionId(Guid value)
        : base(value)
    {
    }

    public WaitForGuidanceInterruptionExecutionId()
        : this(SequentialGuidValueGenerator.Single())
    {
    }
}
