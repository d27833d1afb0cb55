/*
 * Runs a PowerShell script for the Azure PowerShell action, taking the script either from a
 * package or from an inline body. The choice is read from the command's variables, while the file
 * name, parameters and body are read from the target manifest's variables. Account variables come
 * entirely from the base class, since this handler does not override that step.
 */
using System.Collections.Generic;
using Nevermore;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using CalvaDor.Orchestration.Calamari;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Scripts;
using Octopus.Core.Tasks;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;

namespace CalvaDor.Orchestration.Deploy.Azure
{
    public class AzurePowerShellActionHandler : AzureActionHandlerBase
    {
        public AzurePowerShellActionHandler(IScriptWorkspaceFactory workspaceFactory, IOctopusFileSystem fileSystem, IBundledPackageStore bundledPackageStore, ILocalScriptRunner scriptRunner, IRelationalStore relationalStore, 
            IAzurePowerShellModuleConfiguration powerShellModuleConfiguration, ILocalCalamari localCalamari, ITaskContext taskContext, IExecuteCommand executeCommand) 
            : base(workspaceFactory, fileSystem, bundledPackageStore, scriptRunner, relationalStore, powerShellModuleConfiguration, localCalamari, taskContext, executeCommand)
        {

        }

        /// <summary>
        /// Only the exact value 'Package' selects the package path, which passes the server package
        /// path, script file name and parameters. Any other value, including a missing one, runs
        /// the inline script body as PowerShell.
        /// </summary>
        protected override StartScriptCommand CreateStartScriptCommand(ActionCommand command, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            if (command.GetVariables().GetAfterConvertingToDictionarySlow(SpecialVariables.Action.Script.ScriptSource) == "Package")
            {
                return CommandFactory.RunScriptFromPackage(command.GetServerPackage().FullPath, targetManifest.GetVariables().Get(SpecialVariables.Action.Script.ScriptFileName), 
                    targetManifest.GetVariables().Get(SpecialVariables.Action.Script.ScriptParameters), targetManifest, preconditions);
            }

            return CommandFactory.RunScript(targetManifest.GetVariables().Get(SpecialVariables.Action.Script.ScriptBody), ScriptSyntax.PowerShell, targetManifest, preconditions);
        }
    }
}
