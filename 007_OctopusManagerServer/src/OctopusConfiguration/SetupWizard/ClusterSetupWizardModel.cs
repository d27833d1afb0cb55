using System.Collections.Generic;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.OctopusConfiguration.SetupWizard
{
    /// <summary>
    /// A new node of an existing cluster: it shares the cluster's database and master key (the
    /// licence and administrator are the cluster's already).
    /// </summary>
    public class ClusterSetupWizardModel : OctopusSetupWizardModel
    {
        bool postInstall;

        public ClusterSetupWizardModel(SqlServerExpressConfigurer sqlConfiguration, string instanceName)
            : base(sqlConfiguration, instanceName)
        {
        }

        public override bool AddToCluster => true;

        /// <summary>
        /// Whether the install step has succeeded.
        /// </summary>
        public bool PostInstall
        {
            get => postInstall;
            set { postInstall = value; OnPropertyChanged(); }
        }

        public override IEnumerable<CommandLineInvocation> GenerateScript()
        {
            var exe = CommandLine.PathToCalvaDorExe();
            yield return CreateInstance(exe);
            yield return CliBuilder.ForTool(exe, "database", InstanceName)
                .Argument("connectionString", SqlConfiguration.ConnectionStringProvider.GetConnectionString())
                .Argument("masterKey", MasterKey)
                .Argument("grant", ServiceAccountName)
                .Build();
            yield return Configure(exe);
            yield return InstallService(exe);
        }
    }
}
