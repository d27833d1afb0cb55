namespace CalvaDor.Extensibility.JiraServiceManagementIntegration.Metadata;

/// <summary>
/// The Jira Service Management settings kept on a project (read from the project's extension settings JSON).
/// </summary>
public class JsmProjectExtensionSettings
{
    /// <summary>
    /// Whether deployments here go through change control.
    /// </summary>
    public bool ChangeControlled { get; set; }
}
