/*
 * Strongly typed GUID identifier for action executor executions; the parameterless constructor
 * takes its value from SequentialGuidValueGenerator.Single().
 */
using System;
using Octopus.Data.Model;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Model.Executions.Ids;

public class ActionExecutorExecutionId : GuidTinyType
{
    public ActionExecutorExecutionId(Guid value)
        : base(value)
    {
    }

    public ActionExecutorExecutionId()
        : this(SequentialGuidValueGenerator.Single())
    {
    }
}
