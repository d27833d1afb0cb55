/*
 * Runs a PowerShell script in a Service Fabric cluster context, from a package or from an inline
 * body, using the same script-source choice as the Azure PowerShell handler. It differs in one
 * respect: Azure account variables are added only when a non-blank account id is present, so
 * without one this step contributes none.
 */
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
using System.Collections.Generic;

namespace CalvaDor.Orchestration.Deploy.Azure
{
    public class AzureServiceFabricPowerShellActionHandler : AzureActionHandlerBase
    {
        public AzureServiceFabricPowerShellActionHandler(IScriptWorkspaceFactory workspaceFactory, IOctopusFileSystem fileSystem, IBundledPackageStore bundledPackageStore, ILocalScriptRunner scriptRunner, IRelationalStore relationalStore,
            IAzurePowerShellModuleConfiguration powerShellModuleConfiguration, ILocalCalamari localCalamari, ITaskContext taskContext, IExecuteCommand executeCommand) 
            : base(workspaceFactory, fileSystem, bundledPackageStore, scriptRunner, relationalStore, powerShellModuleConfiguration, localCalamari, taskContext, executeCommand)
        {
        }

        protected override StartScriptCommand CreateStartScriptCommand(ActionCommand command, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            // Only the exact value 'Package' in the command's variables selects the packaged
            // script, with file name and parameters from the manifest. Any other value, including
            // a missing one, runs the inline body as PowerShell.
            if (command.GetVariables().GetAfterConvertingToDictionarySlow(SpecialVariables.Action.Script.ScriptSource) == "Package")
            {
                return CommandFactory.RunScriptFromPackage(command.GetServerPackage().FullPath, targetManifest.GetVariables().Get(SpecialVariables.Action.Script.ScriptFileName),
                    targetManifest.GetVariables().Get(SpecialVariables.Action.Script.ScriptParameters), targetManifest, preconditions);
            }

            return CommandFactory.RunScript(targetManifest.GetVariables().Get(SpecialVariables.Action.Script.ScriptBody), ScriptSyntax.PowerShell, targetManifest, preconditions);
        }

        /// <summary>
        /// A blank or missing account id skips the base contribution entirely; unlike the cloud
        /// service handler, there is no fallback and no error.
        /// </summary>
        protected override void ContributeAccountVariables(VariableCollection variables)
        {
            if (!string.IsNullOrWhiteSpace(variables.GetAfterConvertingToDictionarySlow(SpecialVariables.Action.Azure.AccountId)))
            {
                base.ContributeAccountVariables(variables);
            }
        }
    }
}
