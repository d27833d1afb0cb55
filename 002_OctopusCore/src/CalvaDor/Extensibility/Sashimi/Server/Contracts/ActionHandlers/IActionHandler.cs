using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

/// <summary>
/// A kind of deployment step: how it is shown in the step picker (id, name, description, search
/// keywords, categories, the features it brings), where it runs and the command it runs.
/// </summary>
public interface IActionHandler
{
    string Id { get; }

    string Name { get; }

    string Description { get; }

    string? Keywords { get; }

    bool ShowInStepTemplatePickerUI { get; }

    /// <summary>
    /// Whether, inside a child step, the step runs as on the parent step's target machine.
    /// </summary>
    bool WhenInAChildStepRunInTheContextOfTheTargetMachine { get; }

    bool CanRunOnDeploymentTarget { get; }

    /// <summary>
    /// The kind of deployment target the step works on (target discovery looks for targets of this
    /// kind); None for a step that needs no particular kind, which is what a handler that names
    /// none gets.
    /// </summary>
    DeploymentTargetType DeploymentTargetType => DeploymentTargetType.None;

    /// <summary>
    /// Whether the target alone decides where the step runs (on a worker or on the target), over
    /// the step's own worker hints; off unless a handler says so.
    /// </summary>
    bool DeploymentTargetsDeterminesExecutionLocation => false;

    ActionHandlerCategory[] Categories { get; }

    IEnumerable<string>? Features { get; }

    /// <summary>
    /// The command for one action, made with the builders the context hands out; a step that
    /// passes the work to another handler may have none.
    /// </summary>
    IActionHandlerCommand? GetCommand(IActionHandlerContext context, ITaskLog taskLog);
}

/// <summary>
/// A step whose account is picked on the step itself: the account id is read from the step's
/// variable of this name and takes precedence over the accounts the target lists.
/// </summary>
public interface IActionHandlerWithAccount : IActionHandler
{
    string StepBasedVariableNameForAccountIds { get; }
}
