namespace CalvaDor.ExecutionsV2.Integrations.TaskLogs;

/// <summary>
/// Wraps XfrProgressReporter to report progress to a Task Log
/// </summary>
public interface IProgressReporter
{
    /// <summary>
    /// The progress value is passed on together with its message.
    /// </summary>
    void UpdateProgress(int progress, string message);
}
