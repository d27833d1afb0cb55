using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Data.Model;

namespace Octopus.Core.Orchestration.ServerTasks;

/// <summary>
/// What a migration partial export task needs: the projects to export, how to package them and
/// where to push the package. Stored in the task's arguments, so both secrets stay sensitive strings.
/// </summary>
public class MigrationPartialExportProperties
{
    public MigrationPartialExportProperties(SensitiveString password)
    {
        Password = password;
    }

    public SensitiveString Password { get; set; }
    public List<string> Projects { get; set; } = new();
    public string? PackageId { get; set; }
    public SpaceId? SpaceId { get; set; }
    public string? PackageVersion { get; set; }
    public bool IgnoreCertificates { get; set; }
    public bool IgnoreMachines { get; set; }
    public bool IgnoreDeployments { get; set; }
    public bool IgnoreTenants { get; set; }
    public bool IncludeTaskLogs { get; set; }
    public bool EncryptPackage { get; set; }
    public SensitiveString? DestinationApiKey { get; set; }
    public string? DestinationPackageFeed { get; set; }
    public string? DestinationPackageFeedSpaceId { get; set; }
    public string? SuccessCallbackUri { get; set; }
    public string? FailureCallbackUri { get; set; }
    public string? TaskId { get; set; }
}
