using System.Collections.Generic;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

/// <summary>
/// One resolved step of the process: its number as shown to people, its global order (steps
/// before package acquisition first) and its actions.
/// </summary>
public record ExecutionStepDto(
    string Id,
    string Name,
    string StepNumber,
    int StepOrder,
    bool IsPreAcquisition,
    ExecutionStepPackageRequirement PackageRequirement,
    ExecutionStepStartTrigger StartTrigger,
    ExecutionStepCondition Condition,
    PropertiesDictionary Properties,
    IReadOnlyCollection<ExecutionActionDto> Actions,
    string Slug);
