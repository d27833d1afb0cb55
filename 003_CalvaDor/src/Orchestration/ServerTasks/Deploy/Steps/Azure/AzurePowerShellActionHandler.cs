/*
 * Runs the Azure PowerShell script step by building and executing a Calamari run-script command.
 * Execute chains builder calls that add the Azure tools, the injected module configuration, the
 * script syntax, the Azure account resolved through the relational store and an extensions
 * argument. It then adds the staged package argument only for package-sourced scripts. Both
 * dependencies are injected once through the constructor and reused on every execution.
 */
using System;
using Octopus.Core.Configuration;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Variables;
using Octopus.Extensibility.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Azure
{
    public class AzurePowerShellActionHandler : IActionHandler
    {
        readonly IOctopusRelationalStore store;
        readonly IAzurePowerShellModuleConfiguration azurePowerShellModuleConfiguration;

        public AzurePowerShellActionHandler(IOctopusRelationalStore store, IAzurePowerShellModuleConfiguration azurePowerShellModuleConfiguration)
        {
            this.store = store;
            this.azurePowerShellModuleConfiguration = azurePowerShellModuleConfiguration;
        }

        public string Id => SpecialVariables.Action.Azure.PowerShellActionTypeName;
        public string Name => "Run an Azure PowerShell Script";
        public string Description => "Runs PowerShell using an Azure subscription, with the Azure modules loaded.";
        public bool ShowInStepTemplatePickerUI => true;
        /// <summary>
        /// Both flags are false, so this handler is not set up to run on a deployment target, nor
        /// in the target machine's context when used as a child step.
        /// </summary>
        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => false;
        public bool CanRunOnDeploymentTarget => false;

        public IActionHandlerResult Execute(IActionHanderContext context)
        {
            var builder = context.RunCalamariCommand(CalamariFlavour.CalamariAzure, KnownCalamariCommands.RunScript)
                .WithAzureTools(context)
                .WithAzurePowershellConfiguration(azurePowerShellModuleConfiguration)
                .WithVariable(SpecialVariables.Action.Script.Syntax, context.Variables.Get(SpecialVariables.Action.Script.Syntax, ScriptSyntax.PowerShell.ToString()))
                .WithAzureAccountFromVariables(context, store)
                // Tell Calamari where to look to find the assembly at runtime.
                .WithArgument("extensions", AzureTools.AssemblyName);

            // The comparison ignores case, so any casing of the package source value adds the
            // staged package. A missing or different script source leaves the argument off, and
            // the script is expected to come from elsewhere.
            if (KnownVariableValues.Action.Script.ScriptSource.Package.Equals(context.Variables.Get(KnownVariables.Action.Script.ScriptSource), StringComparison.OrdinalIgnoreCase))
            {
                builder.WithStagedPackageArgument();
            }

            return builder.Execute();
        }
    }

}
