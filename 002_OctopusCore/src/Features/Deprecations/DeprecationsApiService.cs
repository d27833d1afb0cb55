/*
 * Reports which bundled tools are deprecated, based on feature toggles. One instance-level toggle
 * covers bundled tooling as a whole and is read as a plain property. Five per-tool toggles are
 * held as factories. Each property read calls its factory and waits for the toggle's async
 * IsEnabled check.
 */
using Octopus.Core.Features.Deprecations.BundledTools;
using CalvaDor.Extensibility.HostServices.Deprecations;

namespace Octopus.Core.Features.Deprecations;
public class DeprecationsApiService : IDeprecationsApiService
{
    /// <summary>
    /// These are factories rather than instances. Each property read calls its factory, so the
    /// toggle used is whatever the factory returns at that moment.
    /// </summary>
    readonly Func<DeprecateTFBundledToolFeatureToggle> deprecateTfBundledToolFeatureToggle;
    readonly Func<DeprecateAwsCliBundledToolFeatureToggle> deprecateAwsCliBundledToolFeatureToggle;
    readonly Func<DeprecateAwsPsBundledToolFeatureToggle> deprecateAwsPsBundledToolFeatureToggle;
    readonly Func<DeprecateAzureCliBundledToolFeatureToggle> deprecateAzureCliBundledToolFeatureToggle;
    readonly Func<DeprecateAzurePsBundledToolFeatureToggle> deprecateAzurePsBundledToolFeatureToggle;
    
    readonly DeprecateBundledToolsFeatureToggle deprecatedToolsFeatureToggle;
    
    public DeprecationsApiService(DeprecateBundledToolsFeatureToggle deprecatedToolsFeatureToggle,
        Func<DeprecateTFBundledToolFeatureToggle> deprecateTfBundledToolFeatureToggle,
        Func<DeprecateAwsCliBundledToolFeatureToggle> deprecateAwsCliBundledToolFeatureToggle,
        Func<DeprecateAwsPsBundledToolFeatureToggle> deprecateAwsPsBundledToolFeatureToggle,
        Func<DeprecateAzureCliBundledToolFeatureToggle> deprecateAzureCliBundledToolFeatureToggle,
        Func<DeprecateAzurePsBundledToolFeatureToggle> deprecateAzurePsBundledToolFeatureToggle)
    {
        this.deprecateTfBundledToolFeatureToggle = deprecateTfBundledToolFeatureToggle;
        this.deprecateAwsCliBundledToolFeatureToggle = deprecateAwsCliBundledToolFeatureToggle;
        this.deprecateAwsPsBundledToolFeatureToggle = deprecateAwsPsBundledToolFeatureToggle;
        this.deprecateAzureCliBundledToolFeatureToggle = deprecateAzureCliBundledToolFeatureToggle;
        this.deprecateAzurePsBundledToolFeatureToggle = deprecateAzurePsBundledToolFeatureToggle;
        this.deprecatedToolsFeatureToggle = deprecatedToolsFeatureToggle;
    }
    /// <summary>
    /// The instance-level toggle exposes IsEnabled as a property, so this read does not block.
    /// </summary>
    public bool IsBundledToolingDeprecated => deprecatedToolsFeatureToggle.IsEnabled;

    /// <summary>
    /// The property returns bool, so the async check is waited on synchronously and blocks the
    /// calling thread. CancellationToken.None means the wait cannot be cancelled. The four
    /// properties below follow the same pattern.
    /// </summary>
    public bool IsTFBundledToolDeprecated => deprecateTfBundledToolFeatureToggle().IsEnabled(CancellationToken.None).GetAwaiter().GetResult();

    public bool IsAwsCliBundledToolDeprecated => deprecateAwsCliBundledToolFeatureToggle().IsEnabled(CancellationToken.None).GetAwaiter().GetResult();

    public bool IsAwsPsBundledToolDeprecated => deprecateAwsPsBundledToolFeatureToggle().IsEnabled(CancellationToken.None).GetAwaiter().GetResult();

    public bool IsAzureCliBundledToolDeprecated => deprecateAzureCliBundledToolFeatureToggle().IsEnabled(CancellationToken.None).GetAwaiter().GetResult();
    
    public bool IsAzurePsBundledToolDeprecated => deprecateAzurePsBundledToolFeatureToggle().IsEnabled(CancellationToken.None).GetAwaiter().GetResult();
}
