using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

/// <summary>
/// What an action handler knows while it runs one action: its log, the variables scoped to the
/// action and its target, and the target, environment and tenant it runs for.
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
}
