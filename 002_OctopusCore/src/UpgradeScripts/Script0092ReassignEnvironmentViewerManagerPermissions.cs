/*
 * Passes two role ids to the EnsureRoleHasPermissions helper: the environment viewer with the
 * policy and proxy View permissions, and the environment manager with all of their permissions.
 */
using System;
using System.Data;
using DbUp.Engine.Output;
using Octopus.Core.Initialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0092ReassignEnvironmentViewerManagerPermissions : DbCommandUpgradeScript
    {
        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            // Unlike Script0089, these permissions come from Resources.Permission rather than a
            // local snapshot enum.
            commandFactory.EnsureRoleHasPermissions("userroles-environmentviewer", Resources.Permission.MachinePolicyView, Resources.Permission.ProxyView);
            commandFactory.EnsureRoleHasPermissions("userroles-environmentmanager", Resources.Permission.MachinePolicyView, Resources.Permission.MachinePolicyCreate, Resources.Permission.MachinePolicyEdit, Resources.Permission.MachinePolicyDelete, Resources.Permission.ProxyView, Resources.Permission.ProxyCreate, Resources.Permission.ProxyEdit, Resources.Permission.ProxyDelete);
        }
    }
}
