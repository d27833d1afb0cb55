using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.ExecutionUpdated;

/// <summary>
/// The task log places of an execution plan's steps, in plan order.
/// </summary>
public record ExecutionPlanLogContextDto(List<StepLogContextDto> Steps);
