/*
 * Defines the Azure Cloud Services deprecation, the two instance toggles it reads, and the context
 * it is checked against. The deprecation is enforced only when the context's Calamari flavour id
 * equals the Azure Calamari id and the deprecation toggle is on. The feature counts as still
 * enabled when either the allow toggle or the legacy-mode flag in the deprecations configuration
 * is on. That enabled state changes the warning's tense, and the warning is written to the
 * context's task log.
 */
using Octopus.Core.Model.Deprecations;
using Octopus.FeatureToggles;
using System;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;

namespace Octopus.Core.Features.Deprecations.AzureCloudServiceDeprecation
{
    /// <summary>
    /// Lets the deprecated feature keep working even when the legacy-mode setting is off, because
    /// IsFeatureEnabled ORs it with that setting; it does not override DefaultValue here.
    /// </summary>
    public class AllowDeprecatedAzureCloudServiceFeatureToggle : InstanceFeatureToggle
    {
        public AllowDeprecatedAzureCloudServiceFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Modern Deployments Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2024);
    }

    public class AzureCloudServiceDeprecation : Deprecation<AzureCloudServiceDeprecationContext>
    {
        private readonly IDeprecationsConfigurationSource deprecationsConfigurationSource;
        private readonly AzureCloudServiceDeprecationFeatureToggle deprecationFeatureToggle;
        private readonly AllowDeprecatedAzureCloudServiceFeatureToggle allowDeprecatedAzureCloudServiceFeatureToggle;

        public AzureCloudServiceDeprecation(IDeprecationsConfigurationSource deprecationsConfigurationSource,
            AzureCloudServiceDeprecationFeatureToggle deprecationFeatureToggle,
            AllowDeprecatedAzureCloudServiceFeatureToggle allowDeprecatedAzureCloudServiceFeatureToggle,
            IDeprecationUsageTracker usageTracker) : base(usageTracker)
        {
            this.deprecationsConfigurationSource = deprecationsConfigurationSource;
            this.deprecationFeatureToggle = deprecationFeatureToggle;
            this.allowDeprecatedAzureCloudServiceFeatureToggle = allowDeprecatedAzureCloudServiceFeatureToggle;
        }

        public override DeprecationUsageId DeprecationUsageId => new("AzureCloudService");
        public override string Title => "Azure Cloud Services";
        /// <summary>
        /// Uses the GetMessage defaults, so this text always says "is being" and shows the link as
        /// a bare URL with no markdown.
        /// </summary>
        public override string Message => GetMessage();
        public override Uri Link => new("https://oc.to/azurecloudservices-deprecation");
        /// <summary>
        /// Follows the deprecation toggle rather than a fixed value, so turning that toggle off
        /// also stops enforcement in ShouldEnforce.
        /// </summary>
        public override bool IsDeprecated => deprecationFeatureToggle.IsEnabled;
        public override string Owner => "Modern Deployments Team";
        public override Instant SoftRemovalDate => FeatureToggleSignificantDates.EndOfQ4(2024);
        public override Instant HardRemovalDate => FeatureToggleSignificantDates.EndOfQ2(2025);
        public override async Task<bool> IsFeatureEnabled(CancellationToken cancellationToken)
        {
            // The configuration is fetched again on every call and is not cached by this class.
            var deprecationsConfiguration = await deprecationsConfigurationSource.GetDeprecationsConfiguration(cancellationToken);
            // Either source is enough: if the allow toggle is on, the legacy-mode flag is not
            // consulted.
            return allowDeprecatedAzureCloudServiceFeatureToggle.IsEnabled || deprecationsConfiguration.AzureCloudServiceLegacyMode.Enabled;
        }

        protected override async Task<bool> ShouldEnforce(AzureCloudServiceDeprecationContext context, CancellationToken cancellationToken)
        {
            // The flavour is compared by Id only. The result is then ANDed with the deprecation
            // toggle, so a non-Azure flavour is never enforced whatever the toggle says.
            return await Task.FromResult(context.CalamariFlavour.Id == AzureConstants.CalamariAzure.Id) && deprecationFeatureToggle.IsEnabled;
        }

        protected override async Task<string> GetWarning(AzureCloudServiceDeprecationContext context, CancellationToken cancellationToken)
        {
            // Renders the link as a markdown link whose visible text is "blog" instead of the raw
            // URL.
            return await GetWarningInternal(cancellationToken, s => FormatLink(s, "blog"));
        }

        protected override async Task LogWarning(AzureCloudServiceDeprecationContext context, CancellationToken cancellationToken)
        {
            // Goes through GetWarning, so the task log receives the markdown-formatted text with
            // the tense chosen at that moment.
            var warning = await GetWarning(context, cancellationToken);
            context.TaskLog.Warn(warning);
        }

        async Task<string> GetWarningInternal(CancellationToken cancellationToken, Func<string, string> urlFormatter)
        {
            // Example: with legacy mode on, the text reads "is being deprecated"; with both the
            // toggle and legacy mode off, it reads "has been deprecated".
            var stateTense = await IsFeatureEnabled(cancellationToken) ? "is being" : "has been";
            return GetMessage(stateTense, urlFormatter);
        }

        string GetMessage(string stateTense = "is being", Func<string, string>? urlFormatter = null)
        {
            // A null formatter becomes the identity function, which is how Message ends up with
            // the plain link text.
            urlFormatter ??= s => s;
            return $"The usage of 'Azure Cloud Services' {stateTense} deprecated. Please see {urlFormatter(Link.ToString())} for more details.";
        }
        /// <summary>
        /// Example: FormatLink(u, "blog") gives "[blog](u)"; with no description the URI is used as
        /// its own link text, giving "[u](u)".
        /// </summary>
        private static string FormatLink(string uri, string? description = null) => $"[{description ?? uri}]({uri})";
    }

    /// <summary>
    /// Carries the data needed both to decide enforcement (the flavour) and to emit the warning
    /// (the task log).
    /// </summary>
    public class AzureCloudServiceDeprecationContext
    {
        public AzureCloudServiceDeprecationContext(CalamariFlavour calamariFlavour, ITaskLog taskLog)
        {
            CalamariFlavour = calamariFlavour;
            TaskLog = taskLog;
        }

        public CalamariFlavour CalamariFlavour { get; }
        public ITaskLog TaskLog { get; }
    }

    public class AzureCloudServiceDeprecationFeatureToggle : InstanceFeatureToggle
    {
        public AzureCloudServiceDeprecationFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }
        /// <summary>
        /// The default is overridden to true, unlike the allow toggle, which keeps its base
        /// default.
        /// </summary>
        public override bool DefaultValue { get; } = true;
        public override string Owner => "Modern Deployments Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2024);
    }
}
