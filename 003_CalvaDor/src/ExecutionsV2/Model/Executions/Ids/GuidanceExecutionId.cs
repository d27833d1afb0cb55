/*
 * Typed GUID identifier for guidance executions; the parameterless constructor passes
 * SequentialGuidValueGenerator.Single() to the Guid overload.
 */
using System;
using Octopus.Data.Model;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Model.Executions.Ids;

public class GuidanceExecutionId : GuidTinyType
{
    public GuidanceExecutionId(Guid value)
        : base(value)
    {
    }

    public GuidanceExecutionId()
        : this(SequentialGuidValueGenerator.Single())
    {
    }
}
