using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the execution of one acquisition task plan within a step's package acquisition.
/// </summary>
public class AcquisitionTaskPlanExecutionId : CaseSensitiveStringTinyType
{
    public AcquisitionTaskPlanExecutionId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public AcquisitionTaskPlanExecutionId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}
