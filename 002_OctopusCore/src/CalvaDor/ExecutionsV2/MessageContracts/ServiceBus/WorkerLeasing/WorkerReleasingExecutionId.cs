using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;

/// <summary>
/// The id of the execution that releases the worker leased for a step's action; the released or failed event carries it back.
/// </summary>
public class WorkerReleasingExecutionId : GuidTinyType
{
    public WorkerReleasingExecutionId(Guid value) : base(value)
    {
    }

    /// <summary>
    /// A new, random id.
    /// </summary>
    public WorkerReleasingExecutionId() : base(Guid.NewGuid())
    {
    }
}
