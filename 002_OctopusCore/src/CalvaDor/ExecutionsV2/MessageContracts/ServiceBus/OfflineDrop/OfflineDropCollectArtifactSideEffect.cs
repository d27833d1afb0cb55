using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

/// <summary>
/// Asks for an offline drop's staging directory to be zipped and stored as an artifact of the server task.
/// </summary>
public record OfflineDropCollectArtifactSideEffect(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineId DeploymentTargetId,
    ServerTaskId ServerTaskId,
    ContentAttachmentKey ContentAttachmentKey,
    string StagingDirectory,
    string ArtifactName,
    CorrelationId CorrelationId) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId;
