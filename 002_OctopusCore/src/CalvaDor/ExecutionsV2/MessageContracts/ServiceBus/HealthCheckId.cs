using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// The id of a health check a step runs; the succeeded or failed event carries it back.
/// </summary>
public class HealthCheckId : GuidTinyType
{
    public HealthCheckId(Guid value) : base(value)
    {
    }

    /// <summary>
    /// A new, random id.
    /// </summary>
    public HealthCheckId() : base(Guid.NewGuid())
    {
    }
}
