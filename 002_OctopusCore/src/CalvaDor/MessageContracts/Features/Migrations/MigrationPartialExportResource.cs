using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Migrations;

/// <summary>
/// A partial export of a space's projects as the API shows it: what it leaves out, where the package goes, and the task that runs it. The password and the destination API key are never returned.
/// </summary>
public class MigrationPartialExportResource
{
    public string? TaskId { get; set; }

    public string Password { get; set; } = default!;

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

    public string? DestinationApiKey { get; set; }

    public string? DestinationPackageFeed { get; set; }

    public string? DestinationPackageFeedSpaceId { get; set; }

    public string? SuccessCallbackUri { get; set; }

    public string? FailureCallbackUri { get; set; }
}
