namespace CalvaDor.Extensibility.JiraServiceManagementIntegration.Metadata;

/// <summary>
/// The Jira Service Management settings kept on an environment (read from the environment's extension settings JSON).
/// </summary>
public class JsmEnvironmentExtensionSettings
{
    /// <summary>
    /// Whether deployments here go through change control.
    /// </summary>
    public bool ChangeControlled { get; set; }
}
