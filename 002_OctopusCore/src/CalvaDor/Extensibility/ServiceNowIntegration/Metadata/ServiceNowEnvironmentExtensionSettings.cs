namespace CalvaDor.Extensibility.ServiceNowIntegration.Metadata;

/// <summary>
/// The ServiceNow settings kept on an environment (read from the environment's extension settings JSON).
/// </summary>
public class ServiceNowEnvironmentExtensionSettings
{
    /// <summary>
    /// Whether deployments here go through change control.
    /// </summary>
    public bool ChangeControlled { get; set; }
}
