/*
 * Grants built-in user roles permissions for machine policies, tenants and proxies, calling the
 * EnsureRoleHasPermissions helper once per role id with that role's list.
 */
using System;
using System.Data;
using DbUp.Engine.Output;
using Octopus.Core.Initialization;
using Octopus.Core.Resources;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0047AddMachinePolicyAndTenantAndProxyPermissionsToBuiltInRoles : DbCommandUpgradeScript
    {
        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            // System administrators get view, create, edit and delete for all three kinds of
            // resource.
            commandFactory.EnsureRoleHasPermissions("userroles-systemadministrator",
                Permission.MachinePolicyView, Permission.MachinePolicyCreate, Permission.MachinePolicyEdit, Permission.MachinePolicyDelete,
                Permission.TenantView, Permission.TenantCreate, Permission.TenantEdit, Permission.TenantDelete,
                Permission.ProxyView, Permission.ProxyCreate, Permission.ProxyEdit, Permission.ProxyDelete
            );
            // Environment viewers get only view access, for machine policies and proxies, and
            // nothing for tenants.
            commandFactory.EnsureRoleHasPermissions("userroles-environmentviewer",
                Permission.MachinePolicyView,
                Permission.ProxyView);

            // Environment managers get full control of machine policies and proxies but no tenant
            // permissions.
            commandFactory.EnsureRoleHasPermissions("userroles-environmentmanager",
                Permission.MachinePolicyView, Permission.MachinePolicyCreate, Permission.MachinePolicyEdit, Permission.MachinePolicyDelete,
                Permission.ProxyView, Permission.ProxyCreate, Permission.ProxyEdit, Permission.ProxyDelete);

            // Project viewers get tenant view alone.
            commandFactory.EnsureRoleHasPermissions("userroles-projectviewer",
                Permission.TenantView);
        }
    }
}
