namespace CalvaDor.Extensibility.ServiceNowIntegration.Metadata;

/// <summary>
/// The ServiceNow settings kept on a project (read from the project's extension settings JSON).
/// </summary>
public class ServiceNowProjectExtensionSettings
{
    /// <summary>
    /// Whether deployments here go through change control.
    /// </summary>
    public bool ChangeControlled { get; set; }
}
