using Octopus.Data.Model;

namespace Octopus.Core.Orchestration.ServerTasks;

/// <summary>
/// What a migration import task needs: the package to import and the password its sensitive values
/// were encrypted with. Stored in the task's arguments, so the password stays a sensitive string.
/// </summary>
public class MigrationImportProperties
{
    public MigrationImportProperties(SensitiveString password)
    {
        Password = password;
    }

    public SensitiveString Password { get; set; }
    public string PackageId { get; set; } = string.Empty;
    public string PackageVersion { get; set; } = string.Empty;
    public string? PackageFeedSpaceId { get; set; }
    public bool IsEncryptedPackage { get; set; }
    public bool IsDryRun { get; set; }
    public bool OverwriteExisting { get; set; }
    public bool DeletePackageOnCompletion { get; set; }
    public string? SuccessCallbackUri { get; set; }
    public string? FailureCallbackUri { get; set; }
    public string? TaskId { get; set; }
}
