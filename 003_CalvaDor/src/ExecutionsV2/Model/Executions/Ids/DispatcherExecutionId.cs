/*
 * Typed GUID identifier for dispatcher executions; the parameterless constructor passes
 * SequentialGuidValueGenerator.Single() to the Guid overload.
 */
using System;
using Octopus.Data.Model;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Model.Executions.Ids;

public class DispatcherExecutionId : GuidTinyType
{
    public DispatcherExecutionId(Guid value)
        : base(value)
    {
    }

    public DispatcherExecutionId()
        : this(SequentialGuidValueGenerator.Single())
    {
    }
}
