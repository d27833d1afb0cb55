namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

/// <summary>
/// How a step's run ended, as read from its exit code.
/// </summary>
public enum ExecutionOutcome
{
    Successful,
    Failed,
    Canceled,
    TimedOut,
    // The same outcome, under the spelling some callers use.
    Cancelled = Canceled
}
