using System.Collections.Generic;
using Octopus.Manager.Server.Infrastructure;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.Shared.DeleteWizard
{
    /// <summary>
    /// Removes an instance: stops and uninstalls its service, then deletes the instance's
    /// registration. The database and the home folder stay.
    /// </summary>
    public class DeleteWizardModel : ViewModel, IScriptableViewModel
    {
        public DeleteWizardModel(string instanceName)
        {
            InstanceName = instanceName;
        }

        public string InstanceName { get; }

        public IEnumerable<CommandLineInvocation> GenerateScript()
        {
            var exe = CommandLine.PathToCalvaDorExe();
            yield return CliBuilder.ForTool(exe, "service", InstanceName).Flag("stop").Flag("uninstall").Build();
            yield return CliBuilder.ForTool(exe, "delete-instance", InstanceName).Build();
        }

        public IEnumerable<CommandLineInvocation> GenerateRollbackScript()
        {
            yield break;
        }
    }
}
