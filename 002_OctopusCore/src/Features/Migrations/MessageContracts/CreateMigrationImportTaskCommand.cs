/*
 * System-scoped command message that asks for a migration import and is answered with
 * CreateMigrationImportTaskResponse. The public constructor sets the three required values:
 * package id, version and password. The optional flags default to false, and the callback URIs and
 * feed space id default to null.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Migrations.MessageContracts;

[MessageContract]
public class CreateMigrationImportTaskCommand :
    ICommand<CreateMigrationImportTaskCommand, CreateMigrationImportTaskResponse>,
    ISystemScoped
{
    public CreateMigrationImportTaskCommand(PackageId packageId, string packageVersion, string password)
    {
        this.PackageId = packageId;
        this.PackageVersion = packageVersion;
        this.Password = password;
    }

    protected CreateMigrationImportTaskCommand()
    {
    }

    [Required] public PackageId PackageId { get; set; }

    [Required] public string PackageVersion { get; set; }

    [Required] public string Password { get; set; }

    /// <summary>
    /// When this is left null, the handler puts no feed space id into the import properties or the
    /// response.
    /// </summary>
    [Optional] public SpaceId? PackageFeedSpaceId { get; set; }

    [Optional] public bool IsEncryptedPackage { get; set; }

    [Optional] public bool IsDryRun { get; set; }

    [Optional] public bool OverwriteExisting { get; set; }

    [Optional] public bool DeletePackageOnCompletion { get; set; }

    [Optional] public string? SuccessCallbackUri { get; set; }

    [Optional] public string? FailureCallbackUri { get; set; }
}
