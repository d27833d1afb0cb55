namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

/// <summary>
/// Properties that a kind of step loads for one action before it runs and reads back from its
/// context; each step kind that needs some derives its own.
/// </summary>
public abstract class ActionCustomProperties
{
    /// <summary>
    /// A copy the step kind can change without touching this instance.
    /// </summary>
    public abstract ActionCustomProperties DeepClone();
}
