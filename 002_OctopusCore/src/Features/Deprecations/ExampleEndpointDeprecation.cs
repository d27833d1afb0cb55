/*
 * Concrete deprecation for ExampleDeprecatedCommand; every command is checked. A call is allowed
 * when the instance feature toggle is on or when the stored deprecations configuration has
 * example-endpoint legacy mode enabled. Otherwise Enforce throws with a fixed warning. Allowed
 * calls write the command's Name into a structured Serilog warning.
 */
using NodaTime;
using Octopus.Core.Features.Deprecations.MessageContracts;
using Octopus.Core.Model.Deprecations;
using Octopus.FeatureToggles;
using Serilog;

namespace Octopus.Core.Features.Deprecations;

public class ExampleEndpointDeprecation : Deprecation<ExampleDeprecatedCommand>
{
    private readonly IDeprecationsConfigurationSource deprecationsConfigurationSource;
    private readonly AllowDeprecatedExampleEndpointFeatureToggle allowDeprecatedExampleEndpointFeatureToggle;
    private readonly ILogger logger;

    public ExampleEndpointDeprecation(
        IDeprecationsConfigurationSource deprecationsConfigurationSource,
        AllowDeprecatedExampleEndpointFeatureToggle allowDeprecatedExampleEndpointFeatureToggle,
        ILogger logger,
        IDeprecationUsageTracker usageTracker) : base(usageTracker)
    {
        this.deprecationsConfigurationSource = deprecationsConfigurationSource;
        this.allowDeprecatedExampleEndpointFeatureToggle = allowDeprecatedExampleEndpointFeatureToggle;
        this.logger = logger;
    }

    /// <summary>
    /// The tracker stores usages under this id and GetDeprecationsRequestHandler looks them up by
    /// it. Changing the string leaves previously counted usages unmatched.
    /// </summary>
    public override DeprecationUsageId DeprecationUsageId => new("ExampleEndpoint");
    public override string Title => "Example Endpoint";
    public override string Message => "The Example Endpoint is being deprecated";
    public override Uri Link => new ("https://deprecations.example/");
    public override string Owner => "Backend Foundations Team";
    public override Instant SoftRemovalDate => FeatureToggleSignificantDates.EndOfQ2(3000);
    public override Instant HardRemovalDate => FeatureToggleSignificantDates.EndOfQ4(3000);

    /// <summary>
    /// Returning true means every command goes on to the feature check.
    /// </summary>
    protected override Task<bool> ShouldEnforce(ExampleDeprecatedCommand context, CancellationToken cancellationToken)
    {
        return Task.FromResult(true);
    }

    public override async Task<bool> IsFeatureEnabled(CancellationToken cancellationToken)
    {
        var deprecationsConfiguration = await deprecationsConfigurationSource.GetDeprecationsConfiguration(cancellationToken);
        // The configuration is loaded even when the toggle alone would allow the call. Example:
        // toggle off and legacy mode on gives true, so Enforce logs and tracks instead of
        // throwing.
        return allowDeprecatedExampleEndpointFeatureToggle.IsEnabled || deprecationsConfiguration.ExampleEndpointLegacyMode.Enabled;
    }

    protected override async Task<string> GetWarning(ExampleDeprecatedCommand context, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        return "The ExampleDeprecatedCommand has been deprecated.";
    }
    
    protected override async Task LogWarning(ExampleDeprecatedCommand context, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // DeprecatedType and DeprecatedContext become structured log properties, the second
        // holding the command's Name.
        logger.Warning("The {DeprecatedType} command has been deprecated. It was called with Name {DeprecatedContext}", typeof(ExampleDeprecatedCommand), context.Name);
    }
}
