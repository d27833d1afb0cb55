namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// The category of a task log entry written through the API; the handler maps each onto the
/// server's own log category of the same name.
/// </summary>
public enum LogCategory
{
    Verbose,
    Info,
    Warning,
    Error,
    Fatal
}
