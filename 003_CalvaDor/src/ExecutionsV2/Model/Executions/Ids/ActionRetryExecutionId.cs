/*
 * Typed GUID identifier for action retries; the parameterless constructor assigns a fresh random
 * Guid.NewGuid() value.
 */
using System;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Model.Executions.Ids;

public class ActionRetryExecutionId : GuidTinyType
{
    public ActionRetryExecutionId(Guid value)
        : base(value)
    {
    }

    public ActionRetryExecutionId()
        : base(Guid.NewGuid())
    {
    }
}
