/*
 * Holds the singleton features configuration document, storing each flag and setting in a nested
 * JsonData object exposed through NotMapped pass-through properties. Reflection collects every
 * public bool instance property whose name starts with Is. GetValues, GetFeatures and
 * GetTelemetryData report those flags as a list of enabled names, a name-to-value map, or a
 * URL-encoded JSON payload under the telemetry key. Validate runs a document validator and turns
 * any errors into a DomainValidationException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Util;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;
using Newtonsoft.Json;

namespace Octopus.Core.Model.Features
{
    public partial class FeaturesConfiguration : ConfigurationDocument, INamed
    {
        public const string TelemetryKey = "featuresconfiguration";
        /// <summary>
        /// Passed to the base constructor as the document id, so every instance shares it.
        /// </summary>
        public static string SingletonId = "features";

        /// <summary>
        /// Created inline, so a new instance reports the JsonData defaults before any stored data
        /// is loaded.
        /// </summary>
        private JsonData Json { get; } = new();

        public FeaturesConfiguration() : base(SingletonId)
        {
        }

        [NotMapped] public string Name => Json.Name;

        [NotMapped]
        public bool IsBuiltInWorkerEnabled
        {
            get => Json.IsBuiltInWorkerEnabled;
            set => Json.IsBuiltInWorkerEnabled = value;
        }

        [NotMapped]
        public bool IsCommunityActionTemplatesEnabled
        {
            get => Json.IsCommunityActionTemplatesEnabled;
            set => Json.IsCommunityActionTemplatesEnabled = value;
        }

        [NotMapped]
        public bool IsHelpSidebarEnabled
        {
            get => Json.IsHelpSidebarEnabled;
            set => Json.IsHelpSidebarEnabled = value;
        }

        [NotMapped]
        public string HelpSidebarSupportLink
        {
            // May return null, because the JSON property is nullable and has no default.
            get => Json.HelpSidebarSupportLink;
            set => Json.HelpSidebarSupportLink = value;
        }

        [NotMapped]
        public string HelpSidebarSupportLinkLabel
        {
            get => Json.HelpSidebarSupportLinkLabel;
            set => Json.HelpSidebarSupportLinkLabel = value;
        }

        [NotMapped]
        public bool IsAutomaticStepUpdatesEnabled
        {
            get => Json.IsAutomaticStepUpdatesEnabled;
            set => Json.IsAutomaticStepUpdatesEnabled = value;
        }

        [NotMapped]
        public bool IsKubernetesCloudTargetDiscoveryEnabled
        {
            get => Json.IsKubernetesCloudTargetDiscoveryEnabled;
            set => Json.IsKubernetesCloudTargetDiscoveryEnabled = value;
        }

        [NotMapped]
        public bool IsCompositeDockerHubRegistryFeedEnabled
        {
            get => Json.IsCompositeDockerHubRegistryFeedEnabled;
            set => Json.IsCompositeDockerHubRegistryFeedEnabled = value;
        }

        [NotMapped]
        public bool IsExperimentalUIFeatureEnabled
        {
            get => Json.IsExperimentalUIFeatureEnabled;
            set => Json.IsExperimentalUIFeatureEnabled = value;
        }

        [NotMapped]
        public bool IsNavigationVisualUpliftEnabled
        {
            get => Json.IsNavigationVisualUpliftEnabled;
            set => Json.IsNavigationVisualUpliftEnabled = value;
        }

        [NotMapped]
        public bool IsProjectsPageOptimizationEnabled
        {
            get => Json.IsProjectsPageOptimizationEnabled;
            set => Json.IsProjectsPageOptimizationEnabled = value;
        }

        [NotMapped]
        public bool IsConfigureFeedsWithLocalOrSmbPathsEnabled
        {
            get => Json.IsConfigureFeedsWithLocalOrSmbPathsEnabled;
            set => Json.IsConfigureFeedsWithLocalOrSmbPathsEnabled = value;
        }

        [NotMapped]
        public bool IsProjectsPageOnboardingEnabled
        {
            get => Json.IsProjectsPageOnboardingEnabled;
            set => Json.IsProjectsPageOnboardingEnabled = value;
        }

        [NotMapped]
        public PowerShellEdition DefaultPowerShellEdition
        {
            get => Json.DefaultPowerShellEdition;
            set => Json.DefaultPowerShellEdition = value;
        }

        /// <summary>
        /// Computed once for the type and holds only bool properties whose names start with Is, so
        /// Name, the two help sidebar link strings and DefaultPowerShellEdition are left out. A new
        /// flag must be exposed here with such a name, not only in JsonData, to appear in
        /// GetValues, GetFeatures and telemetry; inherited public bool Is properties would be
        /// picked up too.
        /// </summary>
        private static readonly ImmutableArray<PropertyInfo> FeatureProperties =
            typeof(FeaturesConfiguration).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.PropertyType == typeof(bool))
                .Where(p => p.Name.StartsWith("Is"))
                .ToImmutableArray();

        /// <summary>
        /// Lists the names of flags that are currently true; with the defaults, for example,
        /// IsBuiltInWorkerEnabled is listed and IsExperimentalUIFeatureEnabled is not.
        /// </summary>
        public string[] GetValues()
        {
            return FeatureProperties
                .Where(p => (bool)p.GetValue(this)!)
                .Select(p => p.Name)
                .ToArray();
        }

        public IReadOnlyDictionary<string, bool> GetFeatures()
        {
            // Unlike GetValues, includes false flags as well, mapping each collected name to its
            // current value.
            return FeatureProperties.ToDictionary(p => p.Name, p => (bool)p.GetValue(this)!);
        }

        public KeyValuePair<string, object> GetTelemetryData()
        {
            // Serialises the flag map to JSON, such as {"IsBuiltInWorkerEnabled":true,...}, then
            // URL-encodes it with UrlEncoder.
            var featuresPayload = UrlEncoder.Encode(JsonConvert.SerializeObject(GetFeatures()));
            return new KeyValuePair<string, object>(TelemetryKey, featuresPayload);
        }

        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        public sealed partial class JsonData
        {
            /// <summary>
            /// Computed, so it is always this text whatever data is stored.
            /// </summary>
            public string Name => "Features Configuration";
            /// <summary>
            /// On a new document, the flags given = true start enabled and the unmarked flags start
            /// disabled.
            /// </summary>
            public bool IsBuiltInWorkerEnabled { get; set; } = true;
            public bool IsCommunityActionTemplatesEnabled { get; set; } = true;
            public bool IsHelpSidebarEnabled { get; set; } = true;
            public string? HelpSidebarSupportLink { get; set; }
            public string? HelpSidebarSupportLinkLabel { get; set; }
            public bool IsAutomaticStepUpdatesEnabled { get; set; } = true;
            public bool IsKubernetesCloudTargetDiscoveryEnabled { get; set; }
            public bool IsCompositeDockerHubRegistryFeedEnabled { get; set; } = true;
            public bool IsExperimentalUIFeatureEnabled { get; set; }
            public bool IsNavigationVisualUpliftEnabled { get; set; }
            public bool IsProjectsPageOptimizationEnabled { get; set; }
            public bool IsConfigureFeedsWithLocalOrSmbPathsEnabled { get; set; }
            public bool IsProjectsPageOnboardingEnabled { get; set; } = true;
            public PowerShellEdition? DefaultPowerShellEdition { get; set; }
        }

        public async Task Validate(IDocumentValidator<FeaturesConfiguration> validator, CancellationToken cancellationToken)
        {
            // Awaits the validator and throws only when at least one error exists, wrapping the
            // errors in a new ValidationResult whose text becomes the exception message.
            var errors = (await validator.ValidateAsync(this, cancellationToken)).Errors;
            if (errors.Any())
                throw new DomainValidationException(new ValidationResult(errors));
        }
    }
}
