using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

/// <summary>
/// What an action handler knows while it runs one action: its log, the variables scoped to the
/// action and its target, the target, environment and tenant it runs for, and the builders for the
/// command it returns.
/// </summary>
public interface IActionHandlerContext
{
    ITaskLog TaskLog { get; }

    IActionAndTargetScopedVariables Variables { get; }

    /// <summary>
    /// The kind of the target the action runs on; none when it runs without one.
    /// </summary>
    DeploymentTargetType? DeploymentTargetType { get; }

    string? DeploymentTargetName { get; }

    string? EnvironmentId { get; }

    TenantId? TenantId { get; }

    bool NoOpCommandSupportIsEnabled { get; }

    /// <summary>
    /// The properties the step kind loaded for this action, if it loads any.
    /// </summary>
    ActionCustomProperties? CustomProperties { get; }

    IRawShellCommandBuilder RawShellCommand();

    IScriptCommandBuilder ScriptCommand();

    ICalamariCommandBuilder CalamariCommand(CalamariFlavour flavour, string calamariCommand);

    ICustomActionCommand CustomActionCommand(RunCustomAction executeDelegate);
}
