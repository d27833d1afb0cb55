using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A message that belongs to one run of a retention policy within a step's execution.
/// </summary>
public interface IHaveRetentionPolicyExecutionId
{
    RetentionPolicyExecutionId RetentionPolicyExecutionId { get; }
}
