using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.TinyTypes.Json;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion
{
    /// <summary>
    /// Rewrites the package references of one deployment action in place and returns a failure for
    /// each value that could not be resolved.
    /// </summary>
    public class DeploymentActionPackageFeedReference : ITinyTypeReference
    {
        private static readonly JsonSerializerSettings JsonSerializerSettings;
        private readonly DeploymentAction action;
        private readonly string path;

        /// <summary>
        /// The converter lets tiny types such as FeedIdOrName round-trip through the package
        /// reference JSON held in action properties.
        /// </summary>
        static DeploymentActionPackageFeedReference()
        {
            // Some primitive types need configuration in order to be properly serialized and deserialized.
            JsonSerializerSettings = new JsonSerializerSettings();
            JsonSerializerSettings.Converters.Add(new TinyTypeJsonConverter());
        }

        public DeploymentActionPackageFeedReference(DeploymentAction action, string path)
        {
            this.action = action;
            this.path = path;
        }

        public MappingFailure[] Convert(TinyTypeConversionFunc conversionFunc)
        {
            var mappingFailures = new List<MappingFailure>();

            // The special case where the action does performs a release deployment, then you could have
            // the special variables `Octopus.Action[<action_name>].DeployRelease.ProjectId` and
            // `Octopus.Action[<action_name>].DeployRelease.ProjectId.Slug`.
            // Currently, the communication contract requires that this special variable is always dealt with
            // using the Id, not the slug (`Octopus.Action[<action_name>].DeployRelease.ProjectId.Slug` is not supported).
            foreach (var package in action.Packages)
            {
                // Only packages from the built-in releases feed carry a project reference in
                // PackageId, so only these are mapped as projects.
                if (package.FeedIdOrName == Feed.BuiltInReleasesBySlug.ToFeedIdOrName())
                {
                    var newValue = conversionFunc(typeof(ProjectIdOrName), package.PackageId) as SuccessfulTinyTypeConversionResult;
                    if (newValue != null)
                    {
                        package.PackageId = newValue.NewValue;
                    }
                    else
                    {
                        // The failure is reported against the DeployRelease project special
                        // variable rather than the package, because that is the key the value is
                        // read back through.
                        var specialVariablePath = $"{path}[{SpecialVariables.Action.DeployRelease.ProjectId}]";
                        mappingFailures.Add(new MappingFailure(package.PackageId, specialVariablePath));
                    }
                }

                // This property lets the server know what property contains the package reference, so let's look at it and convert it
                if (!package.Properties.TryGetValue("PackageParameterName", out var propertyName) || string.IsNullOrEmpty(propertyName))
                {
                    // Without a PackageParameterName property the package is not tied to an action
                    // property, so there is nothing more to convert.
                    continue;
                }

                var actionProperties = action.Properties;
                // A property that is missing or not valid package reference JSON is left untouched
                // rather than reported as a failure.
                if (propertyName == null || !actionProperties.TryGetValue(propertyName, out var propertyValue) || !CanDeserializeAsPackageReference(propertyValue.Value, out var propertyPackageReference))
                {
                    continue;
                }

                // A failed feed conversion adds no failure here; the property is still
                // reserialized with its original feed.
                if (conversionFunc(typeof(FeedIdOrName), propertyPackageReference.FeedId.Value) is SuccessfulTinyTypeConversionResult result)
                {
                    propertyPackageReference.FeedId = result.NewValue.ToFeedIdOrName();
                }

                // The property is always rewritten, so its JSON is normalized by the same settings
                // even when the feed did not change.
                var serializedPackageReference = JsonConvert.SerializeObject(propertyPackageReference, JsonSerializerSettings);
                action.Properties[propertyName] = new PropertyValue(serializedPackageReference);
            }

            return mappingFailures.ToArray();
        }

        class PropertyPackageReference
        {
            public string? PackageId { get; set; }
            public FeedIdOrName FeedId { get; set; }
        }

        /// <summary>
        /// Returns false on a JsonException or when deserialization yields null, so the
        /// NotNullWhen contract holds.
        /// </summary>
        private static bool CanDeserializeAsPackageReference(
            string? packageReferenceString,
            [NotNullWhen(true)] out PropertyPackageReference? reference)
        {
            try
            {
                reference = JsonConvert.DeserializeObject<PropertyPackageReference>(packageReferenceString, JsonSerializerSettings);
                return reference != null;
            }
            catch (JsonException)
            {
                reference = null;
                return false;
            }
        }
    }
}
