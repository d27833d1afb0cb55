namespace CalvaDor.MessageContracts.Features.Itsm;

/// <summary>
/// The change management system whose change request a deployment or runbook run is tied to.
/// </summary>
public enum ChangeRequestSettingsType
{
    ServiceNow,
    JiraServiceManagement
}
