/*
 * Produces the command sequence that sets up a new server instance. In order, it creates the
 * instance, creates the database (with the master key when one is given) and configures paths and
 * ports. It then stops the service, adds the administrator, installs the licence, and finally
 * installs and starts the service.
 */
using System.Collections.Generic;
using System.Text;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.OctopusConfiguration.SetupWizard
{
    /// <summary>
    /// A new server: instance, database, settings, administrator and licence, then the service.
    /// </summary>
    public class InitialSetupWizardModel : OctopusSetupWizardModel
    {
        public InitialSetupWizardModel(SqlServerExpressConfigurer sqlConfiguration, string instanceName)
            : base(sqlConfiguration, instanceName)
        {
        }

        public override IEnumerable<CommandLineInvocation> GenerateScript()
        {
            var exe = CommandLine.PathToCalvaDorExe();
            yield return CreateInstance(exe);
            // Passing true lets the database command carry MasterKey whenever it is not blank.
            yield return Database(exe, true);
            yield return Configure(exe);
            yield return CliBuilder.StopService(exe, InstanceName).Build();
            yield return CliBuilder.ForTool(exe, "admin", InstanceName)
                .Argument("username", AdminUsername)
                .Argument("email", AdminEmail)
                .Argument("password", AdminPassword)
                .Build();
            yield return CliBuilder.ForTool(exe, "license", InstanceName)
                .Argument("licenseBase64", System.Convert.ToBase64String(Encoding.UTF8.GetBytes(LicenseKey)))
                .Build();
            yield return InstallService(exe);
        }
    }
}
