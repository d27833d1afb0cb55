/*
 * Treats instances with larger licences as unsuitable for the V2 pipeline. One check looks for a
 * licence that grants the Insights feature, and another for a licensed task cap above a
 * high-concurrency threshold. Each check contributes one reason when it trips. A toggle turns the
 * whole rule off and returns a pass before any licence or task-cap lookup. Otherwise both checks
 * always run and their reasons are combined, so a task can get zero, one or two reasons.
 */
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Features.Insights.License;
using Octopus.Core.Model.ServerTasks;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Performance;

public class EnterpriseLicenseV2PipelineCompatibilityRule : IV2PipelineCompatibilityRule
{
    private readonly ILicenseChecker licenseChecker;
    private readonly IHighConcurrencyThresholdsProvider highConcurrencyThresholdsProvider;
    private readonly ITaskCapProvider taskCapProvider;
    private readonly DisableEepsRuleEnterpriseLicenseFeatureToggle disableEepsRuleEnterpriseLicenseFeatureToggle;

    public EnterpriseLicenseV2PipelineCompatibilityRule(
        ILicenseChecker licenseChecker,
        IHighConcurrencyThresholdsProvider highConcurrencyThresholdsProvider,
        ITaskCapProvider taskCapProvider,
        DisableEepsRuleEnterpriseLicenseFeatureToggle disableEepsRuleEnterpriseLicenseFeatureToggle)
    {
        this.licenseChecker = licenseChecker;
        this.highConcurrencyThresholdsProvider = highConcurrencyThresholdsProvider;
        this.taskCapProvider = taskCapProvider;
        this.disableEepsRuleEnterpriseLicenseFeatureToggle = disableEepsRuleEnterpriseLicenseFeatureToggle;
    }

    public string RuleName()
    {
        return "EnterpriseLicense";
    }

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        if (await disableEepsRuleEnterpriseLicenseFeatureToggle.IsEnabled(cancellationToken))
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }
        
        var incompatibilityReasons = new List<IncompatibilityReason>();
        
        incompatibilityReasons.AddRange(CheckForAccessToInsightsFeature());
        incompatibilityReasons.AddRange(CheckForHighTaskCap());

        return V2PipelineCompatibilityRuleResult.From(incompatibilityReasons.ToArray());
    }

    private IEnumerable<IncompatibilityReason> CheckForAccessToInsightsFeature()
    {
        // Being licensed for Insights is enough; actual use of the feature is not checked.
        if (!licenseChecker.CanUseFeature<InsightsLicenseFeature>())
        {
            return [];
        }

        return [IncompatibilityReason.Create(EEPSSafetyNets.SafetyNetsEnterpriseInsightsFeature, "This instance has access to the Insights feature")];
    }
    
    
    private IEnumerable<IncompatibilityReason> CheckForHighTaskCap()
    {
        // The refresh comes first so the cached cap reflects the current licence before it is
        // read.
        taskCapProvider.RefreshCachedLicensedTaskCap();
        
        var taskCap = taskCapProvider.GetCachedLicensedTaskCap();
        var thresholdValue = highConcurrencyThresholdsProvider.GetTaskCapThreshold();
        
        // The comparison is strictly greater. A cap of 100 against a threshold of 100 adds no
        // reason, while a cap of 101 adds one.
        if (taskCap > thresholdValue)
        {
            return [IncompatibilityReason.Create(EEPSSafetyNets.SafetyNetsHighTaskCap, "Task Cap ({TaskCap}) is greater than the threshold ({ThresholdValue})", taskCap, thresholdValue)];
        }
        
        return [];
    }
}
