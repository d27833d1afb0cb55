/*
 * Typed GUID identifier for interruption executions; the parameterless constructor passes
 * SequentialGuidValueGenerator.Single() to the Guid overload.
 */
using System;
using Octopus.Data.Model;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Model.Executions.Ids;

public class InterruptionExecutionId : GuidTinyType
{
    public InterruptionExecutionId(Guid value)
        : base(value)
    {
    }

    public InterruptionExecutionId()
        : this(SequentialGuidValueGenerator.Single())
    {
    }
}
