/*
 * Decides whether a system-level server task may be created, based only on its Name. Three special
 * cases each require a stronger permission and TaskCreate: AdministerSystem for
 * "ConfigureLetsEncrypt", ConfigureServer for the two migration task names, and PlatformHubEdit
 * for "TestPlatformHubAccount". Any name not listed needs only TaskCreate.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions
{
    public class SystemTaskCreateRestriction : SystemDocumentRestriction<ServerTask>
    {
        public override RestrictionResult CanCreate(ServerTask model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            switch (model.Name)
            {
                case "ConfigureLetsEncrypt":
                    return CanCreateConfigureLetsEncryptTask(principal);
                // The two migration names fall through to one shared rule.
                case "MigrationImport":
                case "MigrationPartialExport":
                    return CanCreateMigrationTask(principal);
                case "TestPlatformHubAccount":
                    return CanCreateTestPlatformHubAccountTask(principal);
            }

            // String switch matching is exact and case-sensitive, so a special name in different
            // casing reaches this default TaskCreate check.
            return principal.HasPermission(Permission.TaskCreate);
        }

        static RestrictionResult CanCreateConfigureLetsEncryptTask(ISystemPartitionPrincipal principal)
        {
            // For example, a principal with TaskCreate but without AdministerSystem is refused
            // this task, although the default path would let them create any other task.
            return principal.HasPermission(Permission.AdministerSystem).And(() => principal.HasPermission(Permission.TaskCreate));
        }

        static RestrictionResult CanCreateMigrationTask(ISystemPartitionPrincipal principal)
        {
            return principal.HasPermission(Permission.ConfigureServer).And(() => principal.HasPermission(Permission.TaskCreate));
        }

        static RestrictionResult CanCreateTestPlatformHubAccountTask(ISystemPartitionPrincipal principal)
        {
            return principal.HasPermission(Permission.PlatformHubEdit).And(() => principal.HasPermission(Permission.TaskCreate));
        }
    }
}
