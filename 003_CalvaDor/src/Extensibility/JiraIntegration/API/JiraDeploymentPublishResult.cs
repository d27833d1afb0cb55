using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Extensibility.JiraIntegration.API;

/// <summary>
/// What publishing a deployment to Jira Service Desk gave: the blocking, informational, warning and
/// error texts, and why it failed (null when it did not fail).
/// </summary>
public record JiraDeploymentPublishResult(
    string? Block,
    string? Info,
    string? Warning,
    string? Error,
    string? FailureReason);

public static class JiraDeploymentPublishResultExtensionMethods
{
    /// <summary>
    /// Writes each text the result holds to the task log; texts that are missing or empty are skipped.
    /// </summary>
    public static void WriteLogs(this JiraDeploymentPublishResult result, ITaskLogFactory taskLogFactory, ITaskLog taskLog)
    {
        if (!string.IsNullOrEmpty(result.Info))
            taskLog.Info(result.Info);
        if (!string.IsNullOrEmpty(result.Block))
            taskLog.Warn(result.Block);
        if (!string.IsNullOrEmpty(result.Warning))
            taskLog.Warn(result.Warning);
        if (!string.IsNullOrEmpty(result.Error))
            taskLog.Error(result.Error);
    }
}
