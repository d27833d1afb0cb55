/*
 * Converts migration import task arguments into their resource form. The password is blanked to an
 * empty string, and every other listed property is copied as is. Only properties named in the
 * initializer cross over, so a new field on MigrationImportProperties stays absent from the
 * resource until it is added there.
 */
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.MessageContracts.Features.Migrations;

namespace Octopus.Core.Features.ServerTasks.Mapping;

public static class MigrationImportTaskArgumentsExtensionMethods
{
    public static MigrationImportTaskArgumentsResource ToMigrationImportTaskArgumentsResource(this MigrationImportTaskArguments source)
    {
        return new()
        {
            MigrationResource = MapWithoutSensitiveProperties(source.MigrationImportProperties)
        };
    }

    static MigrationImportResource MapWithoutSensitiveProperties(MigrationImportProperties properties)
    {
        // Password is set to an empty string instead of being copied, so the stored password never
        // reaches the resource.
        return new()
        {
            Password = "",

            FailureCallbackUri = properties.FailureCallbackUri,
            PackageId = properties.PackageId,
            SuccessCallbackUri = properties.SuccessCallbackUri,
            PackageVersion = properties.PackageVersion,
            TaskId = properties.TaskId,
            OverwriteExisting = properties.OverwriteExisting,
            IsDryRun = properties.IsDryRun,
            IsEncryptedPackage = properties.IsEncryptedPackage,
            PackageFeedSpaceId = properties.PackageFeedSpaceId,
            DeletePackageOnCompletion = properties.DeletePackageOnCompletion
        };
    }
}
