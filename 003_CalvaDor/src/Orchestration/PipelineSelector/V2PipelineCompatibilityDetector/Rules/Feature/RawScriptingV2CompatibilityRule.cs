/*
 * Checks a task's manifest variables for the raw script and naked script flags and decides whether
 * that usage blocks the V2 pipeline. The instance method fetches the manifest variable set and
 * passes its variables to a static routine. That routine sorts usage into three cases: not used,
 * declared but off, or declared and on. Only the last case can produce an incompatibility, and
 * only while the raw-scripts feature toggle is off. Usage that is declared but off is returned as
 * information.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Model.Projects;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature
{
    public class RawScriptingV2CompatibilityRule : IV2PipelineCompatibilityRule
    {
        /// <summary>
        /// A declaration of either name counts as usage, whatever its value.
        /// </summary>
        public static readonly IReadOnlyList<string> VariablesCheckedByThisRule = new[]
        {
            SpecialVariables.UseRawScript, 
            SpecialVariables.UseNakedScript
        };

        readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
        readonly BaseTagTesterFactory tagTesterFactory;
        readonly AllowRawScriptsOnResilientPipelineFeatureToggle allowRawScriptsOnResilientPipelineFeatureToggle;

        public RawScriptingV2CompatibilityRule(ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
            BaseTagTesterFactory tagTesterFactory,
            AllowRawScriptsOnResilientPipelineFeatureToggle allowRawScriptsOnResilientPipelineFeatureToggle)
        {
            this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
            this.tagTesterFactory = tagTesterFactory;
            this.allowRawScriptsOnResilientPipelineFeatureToggle = allowRawScriptsOnResilientPipelineFeatureToggle;
        }

        public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(Core.Model.ServerTasks.ServerTask serverTask, CancellationToken cancellationToken)
        {
            var manifestVariableSet = await compatibilityDetectorServerTaskDataProvider.GetManifestVariableSet(serverTask, cancellationToken);
            // Without a manifest variable set there is nothing to inspect, so the task is treated
            // as compatible.
            if (manifestVariableSet == null) return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

            return await DetectIncompatibilitiesFromVariables(manifestVariableSet.Variables, tagTesterFactory, allowRawScriptsOnResilientPipelineFeatureToggle, cancellationToken);
        }

        /// <summary>
        /// Takes its dependencies as arguments rather than reading fields, so it can run without an
        /// instance of the rule.
        /// </summary>
        public static async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesFromVariables(ReadOnlyVariableCollection variables, BaseTagTesterFactory tagTesterFactory,
            AllowRawScriptsOnResilientPipelineFeatureToggle allowRawScriptsOnResilientPipelineFeatureToggle, CancellationToken cancellationToken)
        {
            var rawScriptingUsage = DetectRawScriptingUsage(variables, tagTesterFactory);
            switch (rawScriptingUsage)
            {
                case RawScriptingUsage.UsedAndEnabled:
                {
                    // The toggle is consulted only when raw scripting is actually switched on. If
                    // the toggle is enabled, the usage is reported as information and does not
                    // block.
                    if (await allowRawScriptsOnResilientPipelineFeatureToggle.IsEnabled(cancellationToken))
                    {
                        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(
                            RuleInformation.Create(EEPSFeatures.RawScripting, "Raw scripting is used and enabled: {RawScriptingUsage}", rawScriptingUsage));
                    }

                    return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(
                        IncompatibilityReason.Create(EEPSFeatures.RawScripting, "Raw scripting is used and enabled: {RawScriptingUsage}", rawScriptingUsage));
                }
                case RawScriptingUsage.UsedAndDisabled:
                    return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(
                        RuleInformation.Create(EEPSFeatures.RawScripting, "Raw scripting is used and disabled: {RawScriptingUsage}", rawScriptingUsage));

                // NotUsed ends here, with no information attached.
                default:
                    return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
            }
        }

        /// <summary>
        /// Sorts usage in order: no matching declaration gives NotUsed, declarations that all
        /// evaluate false give UsedAndDisabled, and at least one true value gives UsedAndEnabled.
        /// </summary>
        static RawScriptingUsage DetectRawScriptingUsage(ReadOnlyVariableCollection variables, BaseTagTesterFactory tagTesterFactory)
        {
            var rawScriptingVariables = GetRawScriptingVariableDeclarations(variables);
            if (rawScriptingVariables.Count == 0) return RawScriptingUsage.NotUsed;
            // Each declaration is evaluated as a flag against the full collection, and unset or
            // unparseable values count as false. Example: UseRawScript declared False and
            // UseNakedScript declared True gives two declarations, one of them true, so the result
            // is UsedAndEnabled.
            var isScriptingDeclaredAsEnabled = rawScriptingVariables.Any(v => v.EvaluateFlag(variables, tagTesterFactory, defaultIfUnsetOrCannotParse: false));
            if (!isScriptingDeclaredAsEnabled) return RawScriptingUsage.UsedAndDisabled;
            return RawScriptingUsage.UsedAndEnabled;
        }

        static List<VariableDeclaration> GetRawScriptingVariableDeclarations(IEnumerable<VariableDeclaration> variables)
        {
            // This Contains is LINQ's and uses default string equality, so name matches are case
            // sensitive.
            return variables.Where(v => VariablesCheckedByThisRule.Contains(v.Name)).ToList();
        }

        /// <summary>
        /// Private result of DetectRawScriptingUsage, read by the switch in
        /// DetectIncompatibilitiesFromVariables.
        /// </summary>
        enum RawScriptingUsage
        {
            UsedAndEnabled,
            UsedAndDisabled,
            NotUsed
        }

        public string RuleName()
        {
            return "RawScripting";
        }
    }
}
