using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// One action of a planned step: what it runs, where (machine or worker pool), its context values
/// and condition, and the action that triggered it or the process template that holds it.
/// </summary>
public record PlannedActionDto(
    string? ActionId,
    string? Name,
    string? ActionType,
    string? Version,
    string? MachineId,
    Dictionary<string, string>? Context,
    bool IsPackageStep,
    bool IsRequired,
    WorkerPoolId? WorkerPoolId,
    ExecutionActionCondition Condition,
    bool IsFromStepPackage,
    string? TriggeringActionId,
    string? TriggeringActionName,
    string? ProcessTemplateConsumingActionName);
