/*
 * Grants the TenantView permission to five built-in project user roles, named by fixed ids, with
 * one EnsureRoleHasPermissions call per role.
 */
using System.Data;
using Octopus.Core.Initialization;
using Octopus.Core.Resources;
using Octopus.Core.UpgradeScripts.Helpers;
using DbUp.Engine.Output;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0064EnsureProjectRolesHaveTenantViewPermission : DbCommandUpgradeScript
    {
        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            // The role ids must match existing records for the grant to take effect.
            commandFactory.EnsureRoleHasPermissions("userroles-projectviewer", [Permission.TenantView]);
            commandFactory.EnsureRoleHasPermissions("userroles-projectcontributor", [Permission.TenantView]);
            commandFactory.EnsureRoleHasPermissions("userroles-projectdeployer", [Permission.TenantView]);
            commandFactory.EnsureRoleHasPermissions("userroles-projectinitiator", [Permission.TenantView]);
            commandFactory.EnsureRoleHasPermissions("userroles-projectlead", [Permission.TenantView]);
        }
    }
}
