using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A step of the execution plan with its actions, condition, start trigger, log context and how it
/// stands to package acquisition.
/// </summary>
public record PlannedStepDto(
    string? StepId,
    string? Slug,
    string? Name,
    bool UseGuidance,
    ExecutionStepCondition Condition,
    ExecutionStepStartTrigger StartTrigger,
    bool Failed,
    List<PlannedActionDto> Actions,
    PlannedStepLogContextDto LogContext,
    bool HasTargetRoles,
    bool EnsurePackageAcquisition,
    bool CanRunInParallelWithPackageAcquisition);
