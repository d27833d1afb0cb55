using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;

/// <summary>
/// The id of the execution that leases a worker for a step's action; the leased or failed event carries it back.
/// </summary>
public class WorkerLeasingExecutionId : GuidTinyType
{
    public WorkerLeasingExecutionId(Guid value) : base(value)
    {
    }

    /// <summary>
    /// A new, random id.
    /// </summary>
    public WorkerLeasingExecutionId() : base(Guid.NewGuid())
    {
    }
}
