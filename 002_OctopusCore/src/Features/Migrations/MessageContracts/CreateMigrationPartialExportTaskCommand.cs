/*
 * System-scoped command message for a partial migration export, answered with
 * CreateMigrationPartialExportTaskResponse. Only the password and the project ids are required,
 * and the public constructor sets both. Every other field is optional: the flags default to false
 * and the references to null.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Migrations.MessageContracts;

[MessageContract]
public class CreateMigrationPartialExportTaskCommand :
    ICommand<CreateMigrationPartialExportTaskCommand, CreateMigrationPartialExportTaskResponse>,
    ISystemScoped
{
    public CreateMigrationPartialExportTaskCommand(string password, IReadOnlyCollection<ProjectId> projects)
    {
        Password = password;
        Projects = projects;
    }

    protected CreateMigrationPartialExportTaskCommand()
    {
    }

    [Required] public string Password { get; set; }

    /// <summary>
    /// The handler reduces each ProjectId to its string value for the export resource.
    /// </summary>
    [Required] public IReadOnlyCollection<ProjectId> Projects { get; set; }

    [Optional] public PackageId? PackageId { get; set; }

    [Optional] public SpaceId? SpaceId { get; set; }

    [Optional] public string? PackageVersion { get; set; }

    [Optional] public bool IgnoreCertificates { get; set; }

    [Optional] public bool IgnoreMachines { get; set; }

    [Optional] public bool IgnoreDeployments { get; set; }

    [Optional] public bool IgnoreTenants { get; set; }

    [Optional] public bool IncludeTaskLogs { get; set; }

    [Optional] public bool EncryptPackage { get; set; }

    /// <summary>
    /// The handler wraps this as a sensitive string for the task and empties it in the returned
    /// resource.
    /// </summary>
    [Optional] public string? DestinationApiKey { get; set; }

    [Optional] public string? DestinationPackageFeed { get; set; }

    [Optional] public SpaceId? DestinationPackageFeedSpaceId { get; set; }

    [Optional] public string? SuccessCallbackUri { get; set; }

    [Optional] public string? FailureCallbackUri { get; set; }
}
