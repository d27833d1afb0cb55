/*
 * Chooses how a script step runs. In raw script mode, the script body and syntax are sent as a raw
 * shell command. Otherwise, registered overrides may redirect to another handler for the current
 * target type. If none does, a Calamari run-script command is built, carrying either the staged
 * package or the inline-script syntax variable plus a default for the C# bootstrapper setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Octopus.Diagnostics;
using Octopus.Extensibility.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using Octopus.FeatureToggles;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Script
{
    public class ScriptActionHandler : IActionHandler
    {
        readonly IScriptActionOverride[] scriptActionOverrides;
        readonly ILifetimeScope container;

        public ScriptActionHandler(ILifetimeScope container, IScriptActionOverride[] scriptActionOverrides)
        {
            this.scriptActionOverrides = scriptActionOverrides;
            this.container = container;
        }

        public string Id { get; } = SpecialVariables.Action.Script.ActionTypeName;

        public string Name { get; } = "Run a Script";

        public string Description { get; } = "Runs a PowerShell, Bash, C#, or Python script.";

        public string? Keywords => null;

        public bool ShowInStepTemplatePickerUI => true;

        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;

        public bool CanRunOnDeploymentTarget => true;

        public ActionHandlerCategory[] Categories { get; } =
        {
            ActionHandlerCategory.BuiltInStep,
            ActionHandlerCategory.Script,
            ActionHandlerCategory.Featured
        };

        public IEnumerable<string>? Features => null;

        public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            // Raw mode is checked first, so overrides are never consulted for raw scripts.
            if (context.Variables.GetFlag(KnownVariables.UseRawScript))
            {
                return CreateRawShellCommandBuilder(context, taskLog);
            }

            // A null from the redirect path means no override applied, which leads to the default
            // Calamari command.
            return CreateRedirectCommand(context, taskLog) ?? CreateDefaultScriptCommand(context);
        }

        ICalamariCommandBuilder CreateDefaultScriptCommand(IActionHandlerContext context)
        {
            var builder = GetBuilder(context);
    
            // Scripts from a package or repository need the staged package. Inline scripts instead
            // send one variable whose key and value come from the script syntax.
            if (context.Variables.ScriptIsInPackageOrRepo())
            {
                builder.WithStagedPackageArgument();
            }
            else
            {
                var syntaxKeyValue = context.Variables.GetScriptSyntaxKeyValue();
                builder.WithVariable(syntaxKeyValue.Item1, syntaxKeyValue.Item2);
            }
            PolyFillCSharpScriptExecutor(builder, context);

            return builder;
        }
        
        IActionHandlerCommand? CreateRedirectCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            var handler = GetRedirectHandler(context);
            return handler?.GetCommand(context, taskLog);
        }
        
        /// <summary>
        /// Returns null when there is no target type. Otherwise every override is evaluated.
        /// Because of SingleOrDefault, zero redirects give null, exactly one is resolved from the
        /// container and cast to IActionHandler, and two or more throw InvalidOperationException.
        /// </summary>
        IActionHandler? GetRedirectHandler(IActionHandlerContext context) =>
            context.DeploymentTargetType == null
                ? null
                : this.scriptActionOverrides.Select(s => s.ShouldOverride(context.DeploymentTargetType, context))
                        .OfType<RedirectToScriptHandlerResult>().SingleOrDefault() is { } stubHandler
                    ? (IActionHandler)container.Resolve(stubHandler.Handler)
                    : null;

        static IRawShellCommandBuilder CreateRawShellCommandBuilder(IActionHandlerContext context, ITaskLog taskLog)
        {
            // PowerShell is the fallback syntax passed to GetEnum.
            var syntax = context.Variables.GetEnum<ScriptSyntax>(KnownVariables.Action.Script.Syntax, ScriptSyntax.PowerShell);
            var (body, parseErrorMessage) = context.Variables.TryGet(KnownVariables.Action.Script.ScriptBody);
            // A substitution error does not stop the step. It is only logged verbosely, and
            // whatever body TryGet returned is still sent.
            if (!string.IsNullOrEmpty(parseErrorMessage))
            {
                taskLog.Verbose($"Parsing script body with Octostache returned the following error: `{parseErrorMessage}`");
            }

            return context.RawShellCommand().WithScript(syntax, body);
        }

        static void PolyFillCSharpScriptExecutor(ICalamariCommandBuilder builder, IActionHandlerContext context)
        {
            // Only an unset or empty value is filled in, so a value supplied by the deployment
            // wins. The default is the feature toggle's IsEnabled result.
            if (string.IsNullOrEmpty(context.Variables.Get("Octopus.Action.Script.CSharp.UseOctopusClassBootstrapper")))
            {
                var dotnetRunFeature = new UseOctopusClassBootstrapperWithDotnetScriptFeatureToggle();
                builder.WithVariable("Octopus.Action.Script.CSharp.UseOctopusClassBootstrapper", dotnetRunFeature.IsEnabled);
            }
        }
        
        /// <summary>
        /// Every non-raw, non-redirected script step uses this standard run-script command as its
        /// starting point.
        /// </summary>
        ICalamariCommandBuilder GetBuilder(IActionHandlerContext context) => 
            context.CalamariCommand(CalamariFlavours.CalamariStandard, KnownCalamariCommands.RunScript);
    }
}
