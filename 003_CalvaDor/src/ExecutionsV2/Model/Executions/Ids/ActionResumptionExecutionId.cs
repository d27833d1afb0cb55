using System;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Model.Executions.Ids;

/// <summary>
/// Strongly typed id for an action resumption execution.
/// </summary>
public class ActionResumptionExecutionId : GuidTinyType
{
    public ActionResumptionExecutionId(Guid value)
        : base(value)
    {
    }

    /// <summary>
    /// The default constructor takes a random Guid.
    /// </summary>
    public ActionResumptionExecutionId()
        : base(Guid.NewGuid())
    {
    }
}
