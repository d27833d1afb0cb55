using System.Collections.Generic;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.OctopusConfiguration.SetupWizard
{
    /// <summary>
    /// An existing instance without a database: connects it to one (created when missing) and
    /// restarts the service.
    /// </summary>
    public class DatabaseOnlySetupWizardModel : OctopusSetupWizardModel
    {
        public DatabaseOnlySetupWizardModel(SqlServerExpressConfigurer sqlConfiguration, string instanceName)
            : base(sqlConfiguration, instanceName)
        {
        }

        public override IEnumerable<CommandLineInvocation> GenerateScript()
        {
            var exe = CommandLine.PathToCalvaDorExe();
            yield return CliBuilder.StopService(exe, InstanceName).Build();
            yield return Database(exe, false);
            yield return InstallService(exe);
        }

        /// <summary>
        /// The instance existed before this wizard, so a failure leaves it in place.
        /// </summary>
        public override IEnumerable<CommandLineInvocation> GenerateRollbackScript()
        {
            yield break;
        }
    }
}
