/*
 * Runs a script step either as a raw script or through a Calamari run-script command. Execute
 * checks the UseRawScript flag first; when it is set, RunRawScript sends the script body and its
 * syntax straight to the raw script command. Otherwise GetBuilder picks the plain Calamari
 * flavour, or for Azure cloud service and web app targets the Azure flavour with Azure tooling,
 * PowerShell module settings, account and extension argument. Execute then adds either the staged
 * package argument or the script syntax variable and runs the command.
 */
using System;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Configuration;
using Octopus.Core.RelationalStorage;
using Octopus.Extensibility.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Azure;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Script
{
    public class ScriptActionHandler : IActionHandler
    {
        /// <summary>
        /// Both dependencies are used only when GetBuilder builds the Azure flavour of the command.
        /// </summary>
        readonly IOctopusRelationalStore store;
        readonly IAzurePowerShellModuleConfiguration azurePowerShellModuleConfiguration;

        public string Id => Core.Variables.SpecialVariables.Action.Script.ActionTypeName;

        public string Name => "Run a Script";

        public string Description => "Runs a PowerShell, C#, Bash or F# script.";

        public bool ShowInStepTemplatePickerUI => true;

        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;

        public bool CanRunOnDeploymentTarget => true;

        public ScriptActionHandler(IOctopusRelationalStore store, IAzurePowerShellModuleConfiguration azurePowerShellModuleConfiguration)
        {
            this.store = store;
            this.azurePowerShellModuleConfiguration = azurePowerShellModuleConfiguration;
        }

        public IActionHandlerResult Execute(IActionHanderContext context)
        {
            if (context.Variables.GetFlag(KnownVariables.UseRawScript))
            {
                return RunRawScript(context);
            }

            var calamariCommandBuilder = GetBuilder(context);

            // The script source is compared with the package value, ignoring case. Any other
            // value, including no value, is treated as a script that does not come from a package.
            var isScriptSourcePackage = KnownVariableValues.Action.Script.ScriptSource.Package.Equals(context.Variables.Get(KnownVariables.Action.Script.ScriptSource), StringComparison.OrdinalIgnoreCase);
            if (isScriptSourcePackage) calamariCommandBuilder.WithStagedPackageArgument();

            // Syntax is passed only for scripts that do not come from a package, and it defaults
            // to PowerShell when the variable is unset. For Azure targets, GetBuilder has already
            // added the same variable regardless of the script source.
            if (!isScriptSourcePackage)
                calamariCommandBuilder.WithVariable(Core.Variables.SpecialVariables.Action.Script.Syntax, context.Variables.Get(Core.Variables.SpecialVariables.Action.Script.Syntax, ScriptSyntax.PowerShell.ToString()));

            return calamariCommandBuilder.Execute();
        }

        /// <summary>
        /// Syntax is read as an enum that defaults to PowerShell. An evaluation error from TryGet
        /// is only logged at verbose level, and the body TryGet returned is still run.
        /// </summary>
        static IActionHandlerResult RunRawScript(IActionHanderContext context)
        {
            var scriptSyntax = context.Variables.GetEnum(KnownVariables.Action.Script.Syntax, ScriptSyntax.PowerShell);

            var (scriptBody, errorMessage) = context.Variables.TryGet(KnownVariables.Action.Script.ScriptBody);

            if (!string.IsNullOrEmpty(errorMessage))
            {
                context.Log.Verbose("Parsing script body with Octostache returned the following error: `" + errorMessage + "`");
            }

            return context.RawScriptCommand()
                          .WithScript(scriptSyntax, scriptBody)
                          .Execute();
        }

        IRunCalamariCommandBuilder GetBuilder(IActionHanderContext context)
        {
            // A missing target type yields false, so steps without a deployment target use the
            // plain Calamari flavour.
            var isAzureDeploymentType = context.DeploymentTargetType.SelectValueOr(t => t == DeploymentTargetType.AzureCloudService || t == DeploymentTargetType.AzureWebApp, false);

            if (!isAzureDeploymentType)
            {
                return context.RunCalamariCommand(CalamariFlavour.Calamari, KnownCalamariCommands.RunScript);
            }

            // The Azure chain needs the store to resolve the account from variables. It passes the
            // Azure tools assembly name as the extensions argument.
            return context.RunCalamariCommand(CalamariFlavour.CalamariAzure, KnownCalamariCommands.RunScript)
                          .WithAzureTools(context)
                          .WithAzurePowershellConfiguration(azurePowerShellModuleConfiguration)
                          .WithVariable(Core.Variables.SpecialVariables.Action.Script.Syntax, context.Variables.Get(Core.Variables.SpecialVariables.Action.Script.Syntax, ScriptSyntax.PowerShell.ToString()))
                          .WithAzureAccountFromVariables(context, store)
                          .WithArgument("extensions", AzureTools.AssemblyName);
        }
    }
}
