/*
 * Converts partial export task arguments into their resource form. Password and DestinationApiKey
 * are replaced with empty strings, and the remaining listed properties are copied unchanged. Any
 * property not named in the initializer is left at the resource's default, so a new credential
 * field on MigrationPartialExportProperties is not copied until someone maps it here.
 */
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.MessageContracts.Features.Migrations;

namespace Octopus.Core.Features.ServerTasks.Mapping;

public static class MigrationPartialExportTaskArgumentsExtensionMethods
{
    public static MigrationPartialExportTaskArgumentsResource ToMigrationPartialExportTaskArgumentsResource(this MigrationPartialExportTaskArguments source)
    {
        return new()
        {
            MigrationResource = MapWithoutSensitiveProperties(source.MigrationPartialExportProperties)
        };
    }

    static MigrationPartialExportResource MapWithoutSensitiveProperties(MigrationPartialExportProperties properties)
    {
        // Both credential fields are blanked explicitly, while the project list and the settings
        // for the destination feed and callbacks pass through as they are.
        return new()
        {
            Password = "",
            DestinationApiKey = "",
            
            Projects = properties.Projects,
            PackageId = properties.PackageId,
            SpaceId = properties.SpaceId,
            PackageVersion = properties.PackageVersion,
            IgnoreCertificates = properties.IgnoreCertificates,
            IgnoreMachines = properties.IgnoreMachines,
            IgnoreDeployments = properties.IgnoreDeployments,
            IgnoreTenants = properties.IgnoreTenants,
            IncludeTaskLogs = properties.IncludeTaskLogs,
            EncryptPackage = properties.EncryptPackage,
            DestinationPackageFeed = properties.DestinationPackageFeed,
            DestinationPackageFeedSpaceId = properties.DestinationPackageFeedSpaceId,
            SuccessCallbackUri = properties.SuccessCallbackUri,
            FailureCallbackUri = properties.FailureCallbackUri,
            TaskId = properties.TaskId
        };
    }
}
