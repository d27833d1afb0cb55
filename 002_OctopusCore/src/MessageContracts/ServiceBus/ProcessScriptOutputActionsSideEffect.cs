using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.ServiceBus.Abstractions;
using Octopus.Variables;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// Asks the core to carry out the output actions a script wrote (new variables, artifacts and the
/// like) for one action set, in the target's manifest variables and as the deploying user; the
/// answer is a <see cref="ScriptOutputActionsProcessedEvent"/> or a
/// <see cref="ScriptOutputActionsProcessingFailedEvent"/> carrying the same action set id.
/// </summary>
public record ProcessScriptOutputActionsSideEffect(
    CorrelationId CorrelationId,
    IReadOnlyList<ScriptOutputAction> ScriptOutputActions,
    VariableCollection TargetManifestVariables,
    UserId UserId,
    CoreDeploymentConnectivityPolicyDto ConnectivityPolicy,
    string ManifestVariableSetId,
    string ProcessExecutionId,
    SpaceId SpaceId,
    ServerTaskId ServerTaskId,
    ScriptOutputActionSetId ScriptOutputActionSetId) : ISideEffect;
