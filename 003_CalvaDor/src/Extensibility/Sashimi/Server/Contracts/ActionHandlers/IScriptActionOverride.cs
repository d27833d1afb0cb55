using System;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

/// <summary>
/// Asked by the script step, for the target type it runs against, whether another action handler
/// runs the script there instead; null when it does not.
/// </summary>
public interface IScriptActionOverride
{
    ScriptActionOverrideResult? ShouldOverride(DeploymentTargetType deploymentTargetType, IActionHandlerContext context);
}

/// <summary>
/// An override's answer when it takes the script over.
/// </summary>
public abstract class ScriptActionOverrideResult
{
}

/// <summary>
/// The script step's command comes from the action handler of the given type instead.
/// </summary>
public class RedirectToScriptHandlerResult : ScriptActionOverrideResult
{
    public RedirectToScriptHandlerResult(Type handler)
    {
        Handler = handler;
    }

    public Type Handler { get; }
}
