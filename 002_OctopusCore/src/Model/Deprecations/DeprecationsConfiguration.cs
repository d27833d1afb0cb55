/*
 * Stores the on/off state of a fixed set of legacy modes of deprecated features in a single
 * configuration document with the id "deprecations". Each public property forwards to the
 * same-named property of one nested JsonData object, which the entity configuration pairs with a
 * JSON value converter, so the properties themselves are NotMapped. ToggleDeprecation sets a mode
 * by property name through reflection. It replaces the whole state object and records the current
 * UTC time when the mode is enabled.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Model.Deprecations
{
    [SkipAutomaticAuditing]
    public partial class DeprecationsConfiguration : ConfigurationDocument
    {
        /// <summary>
        /// Document id passed to the base for every instance built with the public constructor.
        /// </summary>
        public static string SingletonId = "deprecations";

        /// <summary>
        /// Every property below reads and writes through this one object. Each state is created up
        /// front, so the getters never return null on a new document.
        /// </summary>
        DeprecationsConfiguration.JsonData Json { get; } = new();

        public DeprecationsConfiguration() : base(SingletonId)
        {
        }

        [NotMapped]
        public DeprecatedFeatureState DeploymentCountByWeekEndpointLegacyMode
        {
            get => Json.DeploymentCountByWeekEndpointLegacyMode;
            set => Json.DeploymentCountByWeekEndpointLegacyMode = value;
        }

        [NotMapped]
        public DeprecatedFeatureState UserOnboardingLegacyMode
        {
            get => Json.UserOnboardingLegacyMode;
            set => Json.UserOnboardingLegacyMode = value;
        }

        [NotMapped]
        public DeprecatedFeatureState ExampleEndpointLegacyMode
        {
            get => Json.ExampleEndpointLegacyMode;
            set => Json.ExampleEndpointLegacyMode = value;
        }

        [NotMapped]
        public DeprecatedFeatureState CreateBranchLegacyMode
        {
            get => Json.CreateBranchLegacyMode;
            set => Json.CreateBranchLegacyMode = value;
        }

        [NotMapped]
        public DeprecatedFeatureState AzureCloudServiceLegacyMode
        {
            get => Json.AzureCloudServiceLegacyMode;
            set => Json.AzureCloudServiceLegacyMode = value;
        }

        [NotMapped]
        public DeprecatedFeatureState GetAllRunbooksByProjectV1EndpointLegacyMode
        {
            get => Json.GetAllRunbooksByProjectV1EndpointLegacyMode;
            set => Json.GetAllRunbooksByProjectV1EndpointLegacyMode = value;
        }

        [NotMapped]
        public DeprecatedFeatureState ScriptCSLegacyMode
        {
            get => Json.ScriptCSLegacyMode;
            set => Json.ScriptCSLegacyMode = value;
        }

        public void ToggleDeprecation(string name, bool value)
        {
            // The name must be the exact name of a public property of the runtime type, for
            // example "ScriptCSLegacyMode". GetProperty matches case-sensitively, so
            // "scriptcslegacymode" finds nothing and raises the DomainException.
            var property = this.GetType().GetProperty(name);
            if (property == null)
            {
                throw new DomainException($"Deprecation with name {name} does not exist.");
            }

            // Builds a fresh state instead of editing the current one. Enabling stamps the current
            // UTC time, while disabling sets LastEnabledAt to null, so the earlier time is not
            // kept.
            var deprecatedFeatureState = new DeprecatedFeatureState
            {
                Enabled = value,
                LastEnabledAt = value ? DateTimeOffset.UtcNow : null
            };
            // Goes through the public setter, which writes into Json, so the new state lands in
            // the nested JSON data.
            property.SetValue(this, deprecatedFeatureState);
        }

        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        public sealed partial class JsonData
        {
            /// <summary>
            /// Each state starts with Enabled false and no LastEnabledAt, so every legacy mode of a
            /// new document is off.
            /// </summary>
            public DeprecatedFeatureState DeploymentCountByWeekEndpointLegacyMode { get; set; } = new();
            public DeprecatedFeatureState UserOnboardingLegacyMode { get; set; } = new();
            public DeprecatedFeatureState ExampleEndpointLegacyMode { get; set; } = new();
            public DeprecatedFeatureState CreateBranchLegacyMode { get; set; } = new();
            public DeprecatedFeatureState AzureCloudServiceLegacyMode { get; set; } = new();
            public DeprecatedFeatureState GetAllRunbooksByProjectV1EndpointLegacyMode { get; set; } = new();
            public DeprecatedFeatureState ScriptCSLegacyMode { get; set; } = new();
        }

        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        public partial class DeprecatedFeatureState
        {
            public bool Enabled { get; set; }
            public DateTimeOffset? LastEnabledAt { get; set; }
        }
    }
}
