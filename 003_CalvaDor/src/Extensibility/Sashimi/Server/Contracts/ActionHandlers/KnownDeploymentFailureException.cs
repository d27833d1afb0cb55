namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

/// <summary>
/// Thrown by a step when the deployment fails for a reason it knows and can describe; the action
/// dispatchers turn it into a controlled failure that keeps its message.
/// </summary>
public class KnownDeploymentFailureException : Exception
{
    public KnownDeploymentFailureException(string message)
        : base(message)
    {
    }
}
