/*
 * Holds the v3 manifest payload for the toggle API: the schema version, primary and expiring
 * signing keys, project id and toggles.
 */
using System.Text.Json.Serialization;

namespace Octopus.Core.Model.Toggles.Rules.WhenAFeatureIsCreatedOrModified
{
    /// <summary>
    /// This is what we will send to our Rest Api
    /// </summary>
    public class OctoToggleFeatureManifestV3
    {
        public const string SchemaVersion = "v3";

        public OctoToggleFeatureManifestV3(SigningKey primarySigningKey, string projectId, OctoToggleFeatureToggleV3[] featureToggles)
        {
            // The version always starts as the constant, though init still lets an object
            // initializer replace it.
            FeatureManifestSchemaVersion = SchemaVersion;
            PrimarySigningKey = primarySigningKey;
            ProjectId = projectId;
            FeatureToggles = featureToggles;
        }

        [JsonPropertyOrder(0)]
        public string FeatureManifestSchemaVersion { get; init; }
        public SigningKey PrimarySigningKey { get; }
        /// <summary>
        /// This is the only settable key and the constructor never sets it, so it stays null until
        /// assigned.
        /// </summary>
        public SigningKey ExpiringSigningKey { get; set;  }
        public string ProjectId { get; }
        public OctoToggleFeatureToggleV3[] FeatureToggles { get; }
    }
}
