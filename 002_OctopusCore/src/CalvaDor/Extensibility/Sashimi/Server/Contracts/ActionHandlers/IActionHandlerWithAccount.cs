namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

/// <summary>
/// A step whose account is chosen on the step itself: the named variable holds the account id
/// (or ids), and a non-empty value there is used before the target's accounts.
/// </summary>
public interface IActionHandlerWithAccount : IActionHandler
{
    string StepBasedVariableNameForAccountIds { get; }
}
