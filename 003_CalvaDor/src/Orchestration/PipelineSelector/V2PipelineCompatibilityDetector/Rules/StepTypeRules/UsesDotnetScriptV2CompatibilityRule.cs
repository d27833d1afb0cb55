/*
 * Reports that a server task may be incompatible with the V2 pipeline when its manifest variable
 * set declares the UseDotnetScript variable. The manifest variable set comes from the data
 * provider, and a null set yields no incompatibilities. Any declaration with that exact name
 * raises an incompatibility, whatever value it holds. The single reason it produces carries the
 * variable name and the distinct evaluated flag values in sorted order.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.StepTypeRules;

public class UsesDotnetScriptV2CompatibilityRule : IV2PipelineCompatibilityRule
{
    /// <summary>
    /// Matched with ordinal, case-sensitive string equality, so a variable whose name differs only
    /// in case is not counted.
    /// </summary>
    static readonly string UseDotnetScript = "Octopus.Action.Script.CSharp.UseDotnetScript";


    readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
      readonly BaseTagTesterFactory tagTesterFactory;

          public UsesDotnetScriptV2CompatibilityRule(
              ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
              BaseTagTesterFactory tagTesterFactory)
          {
              this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
              this.tagTesterFactory = tagTesterFactory;
          }

          public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
          {
              // If no variables are pulled in from the manifest, we can't evaluate the condition
              var manifestVariableSet = await compatibilityDetectorServerTaskDataProvider.GetManifestVariableSet(serverTask, cancellationToken);
              var variables = manifestVariableSet;
              if (variables == null)
              {
                  return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
              }

              // Every declaration with this name is kept, including differently scoped ones, so
              // one step can yield several entries.
              var useDotnetScriptDeclarationsForStep = variables.Variables.Where(v => v.Name == UseDotnetScript).ToList();

              if (useDotnetScriptDeclarationsForStep.Count > 0)
              {
                  // Each declaration is evaluated against the whole variable set, and duplicates
                  // are dropped. Three declarations that evaluate to the same value are therefore
                  // reported as a single value.
                  var evaluatedValuesForRelevantVariables = useDotnetScriptDeclarationsForStep
                      .Select(v => v.EvaluateFlag(variables.Variables, tagTesterFactory, true))
                      .Distinct()
                      .Order()
                      .ToArray();

                  // The rule fires on the variable being present, not on its value, so
                  // declarations that all evaluate to false still produce this reason.
                  return V2PipelineCompatibilityRuleResult.From(IncompatibilityReason.Create(
                      EEPSFeatures.StepRunAScriptUseDotNetScript,
                      "UseDotnetScript might be in use since variable {ManifestVariable} was set with values {UseDotnetScriptValues}",
                      UseDotnetScript,
                      evaluatedValuesForRelevantVariables));
              }

              return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
          }

          /// <summary>
          /// Identifies this rule by a fixed string, independent of the class name.
          /// </summary>
          public string RuleName() => "UsesDotnetScript";
}
