/*
 * Builds the command for a script step by one of three paths. If the raw-script flag is set, the
 * script body and its syntax are sent as a raw shell command. Otherwise, a script action override
 * that redirects to another handler takes over. If no override redirects, a legacy Calamari
 * run-script command is built with the script source and the C# executor settings. Redirect
 * handlers are resolved from the injected Autofac lifetime scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Octopus.Core;
using Octopus.Core.Extensions;
using Octopus.Extensibility.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using Octopus.FeatureToggles;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Scripts;
using Octopus.Variables;
using Octopus.Variables.Special;
using IActionHandler = CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandler;

#nullable disable
namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Script
{
    public class ScriptActionHandler : IActionHandler
    {
        /// <summary>
        /// Autofac scope used here only to resolve the handler an override redirects to.
        /// </summary>
        readonly ILifetimeScope container;
        /// <summary>
        /// Overrides consulted by GetRedirectHandler; each one is asked whether it wants to take
        /// over the step.
        /// </summary>
        readonly IScriptActionOverride[] scriptActionOverrides;

        public ScriptActionHandler(ILifetimeScope container, IScriptActionOverride[] scriptActionOverrides)
        {
            this.scriptActionOverrides = scriptActionOverrides;
            this.container = container;
        }

        public string Id => SpecialVariables.Action.Script.ActionTypeName;
        public string Name => "Run a Script";
        public string Description => "Runs a PowerShell, Bash, C#, F#, or Python script.";
        public string? Keywords => null;
        public bool ShowInStepTemplatePickerUI => true;
        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;
        public bool CanRunOnDeploymentTarget => true;

        public ActionHandlerCategory[] Categories => new[]
                                                     {
                                                         ActionHandlerCategory.BuiltInStep,
                                                         ActionHandlerCategory.Script,
                                                         ActionHandlerCategory.Featured,
                                                     };

        public IEnumerable<string> Features => null;

        public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            // The raw-script flag takes priority over everything else, including overrides, so no
            // redirect or Calamari command is considered once it is set.
            if (context.Variables.GetFlag(Variables.KnownVariables.UseRawScript))
                return CreateRawShellCommandBuilder(context, taskLog);

            // A null result means no override redirected, so the default Calamari command is used.
            var redirectCommand = CreateRedirectCommand(context, taskLog);
            return redirectCommand ?? CreateDefaultScriptCommand(context);
        }

        CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders.ICalamariCommandBuilder CreateDefaultScriptCommand(IActionHandlerContext context)
        {
            var builder = GetBuilder(context);
            // A script stored in a package or repository is passed as the staged package. An
            // inline script is passed instead as the single variable from GetScriptSyntaxKeyValue;
            // the two are never both added.
            if (context.Variables.ScriptIsInPackageOrRepo())
                builder.WithStagedPackageArgument();
            else
            {
                var (key, value) = context.Variables.GetScriptSyntaxKeyValue();
                builder.WithVariable(key, value);
            }

            // C# executor settings are added to every default script command, whatever the script
            // syntax.
            PolyFillCSharpScriptExecutor(builder, context);
            return builder;
        }

        /// <summary>
        /// Checks to see if there are any plugins that could override the script action.
        /// To provide control to the plugin, it will have an opportunity to go first.
        /// </summary>
        IActionHandlerCommand? CreateRedirectCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            var redirectHandler = GetRedirectHandler(context);

            return redirectHandler?.GetCommand(context, taskLog);
        }

        IActionHandler? GetRedirectHandler(IActionHandlerContext context)
        {
            // Without a deployment target type no override is consulted, so such steps always take
            // the default path.
            if (context.DeploymentTargetType == null)
                return null;

            // Only RedirectToScriptHandlerResult answers count. SingleOrDefault throws if two
            // overrides redirect for the same context, so at most one may redirect.
            var scriptActionOverrideResult =
                scriptActionOverrides.Select(s => s.ShouldOverride(context.DeploymentTargetType, context))
                                     .OfType<RedirectToScriptHandlerResult>()
                                     .SingleOrDefault();

            if (scriptActionOverrideResult == null)
                return null;

            // The redirect's Handler is resolved from the container and cast; that handler's own
            // GetCommand then builds the command.
            return (IActionHandler)container.Resolve(scriptActionOverrideResult.Handler);
        }

        static CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders.IRawShellCommandBuilder CreateRawShellCommandBuilder(IActionHandlerContext context,
            ITaskLog taskLog)
        {
            // The syntax falls back to PowerShell when the step does not set it.
            var syntax = context.Variables.GetEnum(KnownVariables.Action.Script.Syntax, ScriptSyntax.PowerShell);

            // TryGet returns the evaluated body together with any parsing error text. An error is
            // only logged at verbose level, and the body is still used.
            var (scriptbody, parsingErrors) = context.Variables.TryGet(Variables.KnownVariables.Action.Script.ScriptBody);
            if (!parsingErrors.IsNullOrEmpty())
            {
                taskLog.Verbose($"Parsing script body with Octostache returned the following error: `{parsingErrors}`");
            }

            return context.RawShellCommand()
                          .WithScript(syntax, scriptbody);
        }

        void PolyFillCSharpScriptExecutor(CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders.ICalamariCommandBuilder builder, IActionHandlerContext context)
        {
            // The bootstrapper variable is filled from its feature toggle only when the step left
            // it empty, so an explicit value is passed on unchanged.
            if (context.Variables.Get("Octopus.Action.Script.CSharp.UseOctopusClassBootstrapper").IsNullOrEmpty())
            {
                var toggle = new UseOctopusClassBootstrapperWithDotnetScriptFeatureToggle();
                builder.WithVariable("Octopus.Action.Script.CSharp.UseOctopusClassBootstrapper", toggle.IsEnabled);
            }

            // An explicit UseDotnetScript value takes priority over the toggle, and the method
            // returns before the toggle is read.
            if (!context.Variables.Get("Octopus.Action.Script.CSharp.UseDotnetScript").IsNullOrEmpty())
            {
                // Boolean.TryParse accepts only "true" or "false", ignoring case. Any other text,
                // for example "yes", leaves useDotNetScript false.
                Boolean.TryParse(context.Variables.Get("Octopus.Action.Script.CSharp.UseDotnetScript"), out var useDotNetScript);
                builder.WithVariable("Octopus.Action.Script.CSharp.UseDotnetScript", useDotNetScript);

                return;
            }

            // Reached only when the step left UseDotnetScript empty, so the feature toggle
            // supplies the value.
            var toggleDotnetScriptCSharpExecutor = new UseDotnetScriptCSharpExecutorFeatureToggle();
            builder.WithVariable("Octopus.Action.Script.CSharp.UseDotnetScript", toggleDotnetScriptCSharpExecutor.IsEnabled);
        }

        CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders.ICalamariCommandBuilder GetBuilder(IActionHandlerContext context)
        {
            return context.CalamariCommand(CalamariFlavours.CalamariLegacy, KnownCalamariCommands.RunScript);
        }
    }
}
#nullable restore
