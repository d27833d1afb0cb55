using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// How to run a Calamari command on a machine: which Calamari and command, the tools and platform
/// it needs, its arguments, files and extra variables, the container it runs in, and the mutex
/// (by name, level and timeout) that isolates it from other scripts.
/// </summary>
public record CalamariExecutionParametersDto(
    CalamariFlavour CalamariFlavour,
    string CalamariCommand,
    IReadOnlyList<DeploymentToolId> DeploymentToolIds,
    CalamariPlatformConstraint CalamariPlatformConstraint,
    List<CalamariArgumentV2Dto> CalamariArguments,
    IReadOnlyList<ScriptFileWithContent> Files,
    VariableDeclaration[] ExtraVariables,
    string IsolationMutexName,
    ActionContainerDetailsDto? ActionContainerDetails,
    ScriptIsolationLevel ScriptIsolationLevel,
    TimeSpan? IsolationMutexTimeout);
