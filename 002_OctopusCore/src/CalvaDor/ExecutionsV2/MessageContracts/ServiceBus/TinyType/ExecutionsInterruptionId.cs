using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of an interruption (a manual intervention, a guidance prompt, ...) as executions see it,
/// compared without regard to case like the server's interruption ids.
/// </summary>
public class ExecutionsInterruptionId : CaseInsensitiveStringTinyType
{
    public ExecutionsInterruptionId(string value) : base(value)
    {
    }
}
