/*
 * Upgrade step that passes two built-in role ids, each with its own fixed array of permissions, to
 * the EnsureRoleHasPermissions helper through the supplied command factory; the log argument is
 * not used.
 */
using Octopus.Core.Initialization;
using Octopus.Core.Resources;
using static Octopus.Core.UpgradeScripts.Helpers.QueryHelperExtensionMethods;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0066AddSubscriptionPermissionsToBuiltInRoles : DbCommandUpgradeScript
    {
        public override void Execute(Func<System.Data.IDbCommand> commandFactory, DbUp.Engine.Output.IUpgradeLog log)
        {
            commandFactory.EnsureRoleHasPermissions("userroles-systemadministrator",
                new Permission[]
                {
                    Permission.SubscriptionView, Permission.SubscriptionCreate, Permission.SubscriptionEdit, Permission.SubscriptionDelete
                });

            // The project viewer role is given only TenantView here and none of the subscription
            // permissions.
            commandFactory.EnsureRoleHasPermissions("userroles-projectviewer",
                new Permission[]
                {
                    Permission.TenantView
                });
        }
    }
}
