/*
 * Typed GUID identifier for script output action executions; the parameterless constructor assigns
 * a random Guid.NewGuid().
 */
using System;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Model.Executions.Ids;

public class ScriptOutputActionExecutionId : GuidTinyType
{
    public ScriptOutputActionExecutionId(Guid value)
        : base(value)
    {
    }

    public ScriptOutputActionExecutionId()
        : base(Guid.NewGuid())
    {
    }
}
