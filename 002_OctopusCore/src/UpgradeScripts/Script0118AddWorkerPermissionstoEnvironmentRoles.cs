/*
 * Gives environment roles access to workers through EnsureRoleHasPermissions. The environment
 * viewer and manager roles both get WorkerView, and only the manager role also gets WorkerEdit,
 * with one call per role and permission pair.
 */
using System;
using System.Data;
using DbUp.Engine.Output;
using Octopus.Core.Resources;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts;

public class Script0118AddWorkerPermissionstoEnvironmentRoles : Octopus.Core.Initialization.DbCommandUpgradeScript
{
    public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        commandFactory.EnsureRoleHasPermissions("userroles-environmentviewer", Permission.WorkerView);
        commandFactory.EnsureRoleHasPermissions("userroles-environmentmanager", Permission.WorkerView);
        commandFactory.EnsureRoleHasPermissions("userroles-environmentmanager", Permission.WorkerEdit);
    }
}
