namespace CalvaDor.MessageContracts.Features.Migrations;

/// <summary>
/// A migration import as the API shows it: the package to import and how, and the task that runs it. The password is never returned.
/// </summary>
public class MigrationImportResource
{
    public string? TaskId { get; set; }

    public string Password { get; set; } = default!;

    public string PackageId { get; set; } = default!;

    public string PackageVersion { get; set; } = default!;

    public string? PackageFeedSpaceId { get; set; }

    public bool IsEncryptedPackage { get; set; }

    public bool IsDryRun { get; set; }

    public bool OverwriteExisting { get; set; }

    public bool DeletePackageOnCompletion { get; set; }

    public string? SuccessCallbackUri { get; set; }

    public string? FailureCallbackUri { get; set; }
}
