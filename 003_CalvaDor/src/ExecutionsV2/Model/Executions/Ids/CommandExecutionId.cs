/*
 * Typed GUID identifier for command executions; the parameterless constructor assigns a random
 * Guid.NewGuid().
 */
using System;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Model.Executions.Ids;

public class CommandExecutionId : GuidTinyType
{
    public CommandExecutionId(Guid value)
        : base(value)
    {
    }

    public CommandExecutionId()
        : base(Guid.NewGuid())
    {
    }
}
