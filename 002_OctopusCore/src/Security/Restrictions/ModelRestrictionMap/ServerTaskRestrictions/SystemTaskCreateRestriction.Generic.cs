/*
 * Decides whether a principal may create a server task of a given type in the system partition.
 * Each special type requires its own permission in addition to TaskCreate: ConfigureLetsEncrypt
 * needs AdministerSystem, both migration types need ConfigureServer, and TestPlatformHubAccount
 * needs PlatformHubEdit. Every other task type needs only TaskCreate.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions;

public class SystemTaskCreateRestriction<TServerTask> : SystemDocumentRestriction<TServerTask> where TServerTask : ServerTask
{
    public override RestrictionResult CanCreate(TServerTask model, ISystemPartitionPrincipal principal,
        RelationalStorage.IOctopusQueryExecutor queryExecutor)
    {
        // The task type is taken from the model's Name; each case returns, so only unmatched names
        // reach the plain TaskCreate check.
        switch (model.Name)
        {
            case ServerTaskType.ConfigureLetsEncrypt:
                return CanCreateConfigureLetsEncryptTask(principal);
            case ServerTaskType.MigrationImport:
            case ServerTaskType.MigrationPartialExport:
                return CanCreateMigrationTask(principal);
            case ServerTaskType.TestPlatformHubAccount:
                return CanCreateTestPlatformHubAccountTask(principal);
        }

        return principal.HasPermission(Permission.TaskCreate);
    }

    static RestrictionResult CanCreateConfigureLetsEncryptTask(ISystemPartitionPrincipal principal)
    {
        return principal.HasPermission(Permission.AdministerSystem)
            .And(() => principal.HasPermission(Permission.TaskCreate));
    }

    static RestrictionResult CanCreateMigrationTask(ISystemPartitionPrincipal principal)
    {
        return principal.HasPermission(Permission.ConfigureServer)
            .And(() => principal.HasPermission(Permission.TaskCreate));
    }

    static RestrictionResult CanCreateTestPlatformHubAccountTask(ISystemPartitionPrincipal principal)
    {
        return principal.HasPermission(Permission.PlatformHubEdit)
            .And(() => principal.HasPermission(Permission.TaskCreate));
    }
}
