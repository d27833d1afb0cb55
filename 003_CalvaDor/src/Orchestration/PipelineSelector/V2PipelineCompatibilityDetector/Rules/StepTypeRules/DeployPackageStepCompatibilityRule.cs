/*
 * Reports whether a deploy-a-package step blocks the v2 pipeline, and attaches rule information
 * whenever such a step is present. Unlike the toggle-first rules, this one loads the process
 * before it consults the toggle. With no process or no matching action it returns a bare
 * compatible result, and it reads the toggle only when the step is found. When the toggle is on,
 * the result is compatible and carries the information. When it is off, the result is an
 * incompatibility that carries the same information.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.StepTypeRules;

public class DeployPackageStepCompatibilityRule : IV2PipelineCompatibilityRule
{
    readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
    readonly UseNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle useNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle;

    // There are many hidden dependencies this step has
    readonly string deployPackageStepType;

    public DeployPackageStepCompatibilityRule(
        ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
        UseNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle useNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle)
    {
        this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
        this.useNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle = useNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle;
        deployPackageStepType = SpecialVariables.Action.Package.ActionTypeName;
    }

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
        if (process == null)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }
        
        // The match is on action type alone, and the enabled flag is not consulted, so a disabled
        // package step also counts as in use.
        var doesProcessIncludeDeployPackageStep = process.GetAllResolvedActions().Where(action => action.ActionType == deployPackageStepType).ToArray();
        
        if (doesProcessIncludeDeployPackageStep.Length == 0)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        // Built once and shared by both branches below, so the same information is reported
        // whether or not the step is allowed.
        var info = RuleInformation.Create(EEPSFeatures.StepTypes(deployPackageStepType), "Deploy a Package step is in use");

        var toggleIsEnabled = await useNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle.IsEnabled(cancellationToken);
        return toggleIsEnabled
            ? V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(info)
            : V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(new[] { info }, IncompatibilityReason.Create(EEPSFeatures.StepTypes(deployPackageStepType), "The Deploy a Package step type is not configured to be used in the v2 pipeline"));
    }

    public string RuleName() => "UsesDeployPackageStep";
}
