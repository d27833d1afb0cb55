namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

/// <summary>
/// Thrown by an action handler to fail its step with a message meant for the task log, without a
/// stack trace being of interest.
/// </summary>
public class ControlledActionFailedException : Exception
{
    public ControlledActionFailedException(string message)
        : base(message)
    {
    }
}
