/*
 * Decides whether a deployment step's C# script use falls under the ScriptCS deprecation, and
 * writes the warning when it does. The context bundles the task log, the step's variables and the
 * dotnet-script toggle state. ShouldEnforce inspects these three values. IsFeatureEnabled reads
 * the deprecations configuration, and LogWarning sends GetWarning's text to both the server log
 * and the task log. The usage tracker is handed to the Deprecation base class, which decides how
 * these overrides are combined.
 */
using System;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Model.Deprecations;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Variables;
using Serilog;

namespace Octopus.Core.Features.Deprecations.ScriptCSDeprecation
{
    /// <summary>
    /// Per-step input for the deprecation checks; the toggle value is a public field rather than a
    /// read-only property.
    /// </summary>
    public class ScriptCSDeprecationContext
    {
        public ScriptCSDeprecationContext(ITaskLog taskLog,
                                          IImmutableVariableDictionary variableDictionary,
                                          bool useDotnetScriptCSharpExecutorFeatureToggle)
        {
            TaskLog = taskLog;
            VariableDictionary = variableDictionary;
            UseDotnetScriptCSharpExecutorFeatureToggle = useDotnetScriptCSharpExecutorFeatureToggle;
        }

        public ITaskLog TaskLog { get; }
        public IImmutableVariableDictionary VariableDictionary { get; }
        public bool UseDotnetScriptCSharpExecutorFeatureToggle;
    }

    public class ScriptCSDeprecation : Deprecation<ScriptCSDeprecationContext>
    {
        readonly IDeprecationsConfigurationSource deprecationsConfigurationSource;
        readonly ILogger logger;

        public ScriptCSDeprecation(IDeprecationsConfigurationSource deprecationsConfigurationSource, ILogger logger, IDeprecationUsageTracker usageTracker)
        :base(usageTracker)
        {
            this.deprecationsConfigurationSource = deprecationsConfigurationSource;
            this.logger = logger;
        }
        
        /// <summary>
        /// PowerShell is the fallback syntax, so a step without the syntax variable is never
        /// treated as C#.
        /// </summary>
        static ScriptSyntax GetScriptSyntax(IImmutableVariableDictionary variableDictionary)
        {
            return variableDictionary.GetEnum(KnownVariables.Action.Script.Syntax, ScriptSyntax.PowerShell);
        }

        public override DeprecationUsageId DeprecationUsageId => new DeprecationUsageId("ScriptCsMigrationDeprecation");
        public override string Title => "ScriptCs";
        public override string Message => "Support for ScriptCS is being deprecated.";
        public override Uri Link => new Uri("https://links.example/HPbxRt");
        public override string Owner => "Fire and Motion Team";
        public override Instant SoftRemovalDate => FeatureToggleSignificantDates.EndOfQ2(2024);
        public override Instant HardRemovalDate => FeatureToggleSignificantDates.EndOfQ4(2024);

        protected override async Task<bool> ShouldEnforce(ScriptCSDeprecationContext context, CancellationToken cancellationToken)
        {
            // Keeps the method async without doing asynchronous work; the same pattern is used in
            // GetWarning.
            await Task.CompletedTask;

            var scriptSyntax = GetScriptSyntax(context.VariableDictionary);
            // Only C# scripts are subject to this deprecation.
            if (scriptSyntax != ScriptSyntax.CSharp)
                return false;

            // An explicit variable overrides the toggle. "True" yields not enforced and "False"
            // yields enforced; text that does not parse leaves the bool false, so it is also
            // enforced.
            var shouldUseDotnetScript = context.VariableDictionary.Get("Octopus.Action.Script.CSharp.UseDotnetScript");
            if (!string.IsNullOrEmpty(shouldUseDotnetScript))
            {
                bool.TryParse(shouldUseDotnetScript, out var shouldUseDotnetScriptBool);
                return !shouldUseDotnetScriptBool;
            }
            
            // ScriptCSDeprecation should be no-op if context.UseDotnetScriptCSharpExecutorFeatureToggle is enabled
            if (context.UseDotnetScriptCSharpExecutorFeatureToggle)
            {
                return false;
            }
            
            // A C# step with neither the variable set nor the toggle on is enforced.
            return true;
        }

        public override async Task<bool> IsFeatureEnabled(CancellationToken cancellationToken)
        {
            var config = await deprecationsConfigurationSource.GetDeprecationsConfiguration(cancellationToken);
            // Only the ScriptCSLegacyMode flag of the configuration is consulted.
            return config.ScriptCSLegacyMode.Enabled;
        }
        
        protected override async Task<string> GetWarning(ScriptCSDeprecationContext context, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            // The same markdown-formatted text is returned for every context.
            return @"The usage of ScriptCS is being deprecated and will no longer be available in Octopus 2025.4. This has been replaced with [dotnet-script](https://github.com/dotnet-script/dotnet-script). See our post on migrating from [scriptcs to dotnet-script](https://docs.example/ScriptCSDeprecation).";
        }

        protected override async Task LogWarning(ScriptCSDeprecationContext context, CancellationToken cancellationToken)
        {
            var message = await GetWarning(context, cancellationToken);
            // The message is passed as an argument to a "{0}" template, so braces inside it are
            // not read as Serilog placeholders.
            logger.Warning("{0}", message);
            context.TaskLog.Warn(message);
        }
    }
}
