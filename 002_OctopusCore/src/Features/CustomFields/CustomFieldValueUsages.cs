/*
 * Collects where a custom field value is in use, as names of tenants, environments, machines and
 * other resources, plus per-project detail keyed by project id.
 */
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.CustomFields;

public class CustomFieldValueUsages
{
    /// <summary>
    /// Hash sets drop duplicate names. Every collection starts empty, so callers can add to it
    /// without first creating it.
    /// </summary>
    public HashSet<string> TenantNames { get; set; } = new();
    public HashSet<string> EnvironmentNames { get; set; } = new();
    public HashSet<string> MachineNames { get; set; } = new();
    public HashSet<string> AccountNames { get; set; } = new();
    public HashSet<string> CertificateNames { get; set; } = new();
    public HashSet<string> InsightsReportNames { get; set; } = new();
    public HashSet<string> LibraryVariableSetNames { get; set; } = new();
    public Dictionary<ProjectId, CustomFieldValueUsagesInProject> ProjectUsages { get; set; } = new();
}

public class CustomFieldValueUsagesInProject
{
    public HashSet<string> ChannelNames { get; set; } = new();
    public HashSet<string> RunbookNames { get; set; } = new();
    /// <summary>
    /// These two flags record use with no name attached, unlike channels and runbooks, which are
    /// listed by name.
    /// </summary>
    public bool IsUsedInDeploymentProcess { get; set; }
    public bool IsUsedInVariableSet { get; set; }
    public string ProjectName { get; set; } = string.Empty;
}
