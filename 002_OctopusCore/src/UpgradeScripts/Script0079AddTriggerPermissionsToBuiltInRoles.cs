/*
 * Grants all four trigger permissions (view, create, edit and delete) to the built-in system
 * administrator, project contributor, project deployer and project lead roles, and grants only
 * trigger view to the project initiator and project viewer roles. Each call passes one role's
 * fixed Id to EnsureRoleHasPermissions, and no call depends on another.
 */
using System;
using System.Data;
using DbUp.Engine;
using DbUp.Engine.Output;
using Octopus.Core.Initialization;
using Octopus.Core.Resources;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0079AddTriggerPermissionsToBuiltInRoles : DbCommandUpgradeScript
    {
        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            commandFactory.EnsureRoleHasPermissions("userroles-systemadministrator", Permission.TriggerView, Permission.TriggerCreate, Permission.TriggerEdit, Permission.TriggerDelete);
            commandFactory.EnsureRoleHasPermissions("userroles-projectcontributor", Permission.TriggerView, Permission.TriggerCreate, Permission.TriggerEdit, Permission.TriggerDelete);
            commandFactory.EnsureRoleHasPermissions("userroles-projectdeployer", Permission.TriggerView, Permission.TriggerCreate, Permission.TriggerEdit, Permission.TriggerDelete);
            // The initiator and viewer roles get only read access to triggers, unlike the roles
            // before and after them.
            commandFactory.EnsureRoleHasPermissions("userroles-projectinitiator", Permission.TriggerView);
            commandFactory.EnsureRoleHasPermissions("userroles-projectlead", Permission.TriggerView, Permission.TriggerCreate, Permission.TriggerEdit, Permission.TriggerDelete);
            commandFactory.EnsureRoleHasPermissions("userroles-projectviewer", Permission.TriggerView);
        }
    }
}
