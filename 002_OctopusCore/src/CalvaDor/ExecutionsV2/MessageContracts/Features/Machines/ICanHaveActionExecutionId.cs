using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;

/// <summary>
/// A message that may belong to one action's execution within a step; only that action's
/// execution handles it.
/// </summary>
public interface ICanHaveActionExecutionId
{
    ActionExecutionId? ActionExecutionId { get; }
}
