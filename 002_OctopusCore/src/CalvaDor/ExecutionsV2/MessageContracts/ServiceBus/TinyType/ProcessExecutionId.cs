using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of one process execution (a deployment's or a runbook run's run of its process).
/// </summary>
public class ProcessExecutionId : CaseSensitiveStringTinyType
{
    public ProcessExecutionId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public ProcessExecutionId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}
