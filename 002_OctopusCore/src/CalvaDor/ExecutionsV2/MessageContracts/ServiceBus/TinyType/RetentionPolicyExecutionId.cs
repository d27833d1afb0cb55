using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of one run of a retention policy within a step's execution.
/// </summary>
public class RetentionPolicyExecutionId : CaseSensitiveStringTinyType
{
    public RetentionPolicyExecutionId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public RetentionPolicyExecutionId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}
