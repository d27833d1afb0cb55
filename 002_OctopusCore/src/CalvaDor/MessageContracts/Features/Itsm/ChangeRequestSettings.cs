namespace CalvaDor.MessageContracts.Features.Itsm;

/// <summary>
/// The change request settings a deployment or runbook run carries; the type names the subclass
/// of the change management system.
/// </summary>
public abstract class ChangeRequestSettings
{
    protected ChangeRequestSettings(ChangeRequestSettingsType type)
    {
        Type = type;
    }

    public ChangeRequestSettingsType Type { get; set; }
}

/// <summary>
/// Change request settings for a ServiceNow change.
/// </summary>
public class ServiceNowChangeRequestSettings : ChangeRequestSettings
{
    public ServiceNowChangeRequestSettings() : base(ChangeRequestSettingsType.ServiceNow)
    {
    }
}

/// <summary>
/// Change request settings for a Jira Service Management change.
/// </summary>
public class JiraServiceManagementChangeRequestSettings : ChangeRequestSettings
{
    public JiraServiceManagementChangeRequestSettings() : base(ChangeRequestSettingsType.JiraServiceManagement)
    {
    }
}
