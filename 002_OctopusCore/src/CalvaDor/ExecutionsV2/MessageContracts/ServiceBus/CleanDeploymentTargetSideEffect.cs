using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.ServiceBus.Abstractions;
using Octopus.Core.Resources;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Asks for retention to clean a deployment target: the retention policy set and how many of which unit to keep.
/// </summary>
public record CleanDeploymentTargetSideEffect(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    RetentionPolicyExecutionId RetentionPolicyExecutionId,
    MachineId DeploymentTargetId,
    string RetentionPolicySet,
    RetentionUnit RetentionPeriodUnit,
    int RetentionPeriodQuantityToKeep,
    CorrelationId TaskLogCorrelationId) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId, IHaveRetentionPolicyExecutionId;
