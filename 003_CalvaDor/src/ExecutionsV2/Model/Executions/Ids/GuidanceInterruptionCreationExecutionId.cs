/*
 * Typed GUID identifier for guidance interruption creation executions; the parameterless
 * constructor passes SequentialGuidValueGenerator.Single() to the Guid overload.
 */
using System;
using Octopus.Data.Model;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Model.Executions.Ids;

public class GuidanceInterruptionCreationExecutionId : GuidTinyType
{
    public GuidanceInterruptionCreationExecutionId(Guid value)
        : base(value)
    {
    }

    public GuidanceInterruptionCreationExecutionId()
        : this(SequentialGuidValueGenerator.Single())
    {
    }
}
