/*
 * Supplies concrete step handlers. The Windows Service and VHD handlers reuse the shared package
 * deployment path and differ only in identity, categories and whether the Calamari command is
 * limited to certain platforms. The script handler picks one of three commands in order. It uses a
 * raw shell script when the raw-script flag is set, or the command from another handler when
 * exactly one override redirects for the current target. Otherwise it builds a legacy Calamari
 * run-script command carrying either the staged package or the inline script, plus filled-in C#
 * executor variables.
 */
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Octopus.Diagnostics;
using Octopus.Extensibility.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.Extensibility.Extensions.Infrastructure.Encryption;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTargets;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;
using Octopus.Shared;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.WindowsService
{
    public class WindowsServiceDeploymentActionHandler : BasePackageDeploymentActionHandler
    {
        public override string Id => SpecialVariables.Action.WindowsService.ActionTypeName;
        public override string Name => "Deploy a Windows Service";
        public override string Description => "Deploy the contents of a package and configure a Windows Service.";
        public override ActionHandlerCategory[] Categories => new[] { ActionHandlerCategory.BuiltInStep, ActionHandlerCategory.Package, ActionHandlerCategories.WindowsServer };

        protected override ICalamariCommandBuilder HandlePlatformRestrictions(ICalamariCommandBuilder builder)
        {
            // Limits the command to Calamari builds for the netfx and win-x64 platforms; the list
            // is turned into an array for the constraint.
            var platforms = new List<string> { "netfx", "win-x64" };
            return builder.WithPlatformConstraint(new CalamariRestrictToPlatformConstraint(platforms.ToArray()));
        }
    }
}


namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Vhd
{
    public class VhdDeploymentActionHandler : BasePackageDeploymentActionHandler
    {
        public override string Id => SpecialVariables.Action.Vhd.ActionTypeName;
        public override string Name => "Deploy a VHD";
        public override string Description => "Deploy a VHD from a package and add it to a Hyper-V virtual machine.";

        protected override ICalamariCommandBuilder HandlePlatformRestrictions(ICalamariCommandBuilder builder)
        {
            // VHD steps add no platform constraint and keep the base deploy-package command as
            // built.
            return builder;
        }
    }
}

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Script
{
    public partial class ScriptActionHandler : IActionHandler
    {
        public ScriptActionHandler(ILifetimeScope container, IScriptActionOverride[] scriptActionOverrides)
        {
            this.scriptActionOverrides = scriptActionOverrides;
            this.container = container;
        }

        public string Id => SpecialVariables.Action.Script.ActionTypeName;
        public string Name => "Run a Script";
        public string Description => "Runs a PowerShell, Bash, C#, or Python script.";
        public string Keywords => null;
        public bool ShowInStepTemplatePickerUI => true;
        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;
        public bool CanRunOnDeploymentTarget => true;

        public ActionHandlerCategory[] Categories => new[] { ActionHandlerCategory.BuiltInStep, ActionHandlerCategory.Script, ActionHandlerCategory.Featured };
        public IEnumerable<string> Features => null;

        public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            // Raw script mode wins over every other path, including any override redirect.
            if (context.Variables.GetFlag(KnownVariables.UseRawScript)) return CreateRawShellCommandBuilder(context, taskLog);

            // A null redirect command means no override claimed the step, so the default Calamari
            // command is used.
            return 
                CreateRedirectCommand(context, taskLog)
                ?? CreateDefaultScriptCommand(context);
        }

        private ICalamariCommandBuilder CreateDefaultScriptCommand(IActionHandlerContext context)
        {
            var builder = GetBuilder(context);           

            // Scripts stored in a package or Git repository travel as the staged package.
            // Otherwise the inline script goes to Calamari as a variable whose key comes from the
            // script syntax.
            if (context.Variables.ScriptIsInPackageOrRepo())
            {
                builder.WithStagedPackageArgument();
            }
            else
            {
                var (key, value) = context.Variables.GetScriptSyntaxKeyValue();
                builder.WithVariable(key, value, false);
            }

            // Runs after the script source is set, so the C# executor variables are added to every
            // default script command.
            PolyFillCSharpScriptExecutor(builder, context);

            return builder;
        }

        private IActionHandlerCommand CreateRedirectCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            return GetRedirectHandler(context)?.GetCommand(context, taskLog);
        }

        private IActionHandler GetRedirectHandler(IActionHandlerContext context)
        {
            // Without a deployment target type there is nothing for overrides to match on, so no
            // redirect is possible.
            if (context.DeploymentTargetType == null)
                return null;

            // Every override is asked, and results other than RedirectToScriptHandlerResult are
            // dropped. SingleOrDefault throws InvalidOperationException if two or more overrides
            // redirect.
            var result = scriptActionOverrides.Select(s => s.ShouldOverride(context.DeploymentTargetType, context))
                .OfType<RedirectToScriptHandlerResult>().SingleOrDefault();

            // Resolves the redirected handler type from the Autofac scope; the caller then asks
            // that handler for the command.
            return result == null ? null : (IActionHandler)container.Resolve(result.Handler);
        }

        private static IRawShellCommandBuilder CreateRawShellCommandBuilder(IActionHandlerContext context, ITaskLog taskLog)
        {
            // Syntax defaults to PowerShell when the variable is absent.
            var scriptSyntax = context.Variables.GetEnum(KnownVariables.Action.Script.Syntax, ScriptSyntax.PowerShell);
            var (scriptBody, innerError) = context.Variables.TryGet(KnownVariables.Action.Script.ScriptBody);

            // A parse error is only logged at verbose level; the returned body is still sent as
            // the script.
            if (!string.IsNullOrEmpty(innerError))
                taskLog.Verbose($"Parsing script body with Octostache returned the following error: `{innerError}`");

            return context.RawShellCommand().WithScript(scriptSyntax, scriptBody);
        }

        private void PolyFillCSharpScriptExecutor(ICalamariCommandBuilder builder, IActionHandlerContext context)
        {
            // Fills in the class bootstrapper variable from its feature toggle only when the user
            // left it unset or empty. A value the user set is passed through as it is.
            if (string.IsNullOrEmpty(context.Variables.Get("Octopus.Action.Script.CSharp.UseOctopusClassBootstrapper")))
            {
                var useOctopusClassBootstrapperWithDotnetScriptFeatureToggle = new UseOctopusClassBootstrapperWithDotnetScriptFeatureToggle();
                builder.WithVariable("Octopus.Action.Script.CSharp.UseOctopusClassBootstrapper",
                    useOctopusClassBootstrapperWithDotnetScriptFeatureToggle.IsEnabled);
            }

            if (!string.IsNullOrEmpty(context.Variables.Get("Octopus.Action.Script.CSharp.UseDotnetScript")))
            {
                //the user has set the variable, so we don't need to polyfill it
                //we use a try parse to avoid any errors
                var useDotnetScript = false;
                // bool.TryParse accepts true or false in any letter case, so "True" gives true,
                // while "yes" or "1" fail and leave false.
                bool.TryParse(context.Variables.Get("Octopus.Action.Script.CSharp.UseDotnetScript"), out useDotnetScript);
                builder.WithVariable("Octopus.Action.Script.CSharp.UseDotnetScript", useDotnetScript);
                return;
            }

            // With no user value, the setting follows the dotnet-script feature toggle.
            var useDotnetScriptCSharpExecutorFeatureToggle = new UseDotnetScriptCSharpExecutorFeatureToggle();
            builder.WithVariable("Octopus.Action.Script.CSharp.UseDotnetScript", useDotnetScriptCSharpExecutorFeatureToggle.IsEnabled);
        }

        private ICalamariCommandBuilder GetBuilder(IActionHandlerContext context)
        {
            return context.CalamariCommand(CalamariFlavours.CalamariLegacy, KnownCalamariCommands.RunScript);
        }
    }
} 
