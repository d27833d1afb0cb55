/*
 * Adds the CertificateView permission to five built-in project roles: viewer, contributor,
 * deployer, initiator and lead. Each role gets its own EnsureRoleHasPermissions call keyed by its
 * fixed Id, and no other role is listed.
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
    public class Script0079EnsureProjectRolesHaveCertificateViewPermission : DbCommandUpgradeScript
    {
        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            commandFactory.EnsureRoleHasPermissions("userroles-projectviewer",
                Permission.CertificateView);
            commandFactory.EnsureRoleHasPermissions("userroles-projectcontributor",
                Permission.CertificateView);
            commandFactory.EnsureRoleHasPermissions("userroles-projectdeployer",
                Permission.CertificateView);
            commandFactory.EnsureRoleHasPermissions("userroles-projectinitiator",
                Permission.CertificateView);
            commandFactory.EnsureRoleHasPermissions("userroles-projectlead",
                Permission.CertificateView);
        }
    }
}
