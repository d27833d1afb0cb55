using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

/// <summary>
/// The process an execution runs (a deployment process or a runbook process), owned by a project
/// or runbook, with its resolved steps in order.
/// </summary>
public record ExecutionProcessDto(string OwnerId, IReadOnlyCollection<ExecutionStepDto> Steps);
