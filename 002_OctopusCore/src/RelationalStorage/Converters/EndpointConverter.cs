/*
 * Serializes Endpoint objects as JSON objects that carry an extra DeploymentTargetType property
 * holding the target type id, and reads that property back to choose the concrete Endpoint
 * subclass. Writing serializes the endpoint with a serializer that lacks this converter, parses
 * that text into a JObject and merges it after the id property. Reading loads the whole object,
 * maps the id through a chain of known target-type ids, and deserializes again without this
 * converter into the chosen type. Ids matching none of the listed types fall back to
 * StepPackageEndpoint.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Data;
using Octopus.Data.Model;
using Octopus.Kubernetes;
using CalvaDor.Extensibility.JsonConverters;
using CalvaDor.Extensibility.Sashimi.AzureAppService.Endpoints;
using CalvaDor.Extensibility.Sashimi.AzureCloudService.Endpoints;
using CalvaDor.Extensibility.Sashimi.AzureServiceFabric.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using Octopus.Aws.ECS.Endpoints;
using Octopus.Core.Features.FeatureToggles;
using Octopus.Core.Model;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.RelationalStorage.Converters
{
    public class EndpointConverter : JsonConverter<Endpoint>
    {
        const string TypeDesignatingPropertyName = "DeploymentTargetType";

        public override void WriteJson(JsonWriter writer, Endpoint? value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            // The id is added before the merge, so it comes first in the written object.
            var jObj = new JObject { [TypeDesignatingPropertyName] = value.DeploymentTargetType.Id };
            var wrappedValueSerializedToJson = new System.Text.StringBuilder();
            // A serializer without this converter is used so the inner Serialize call does not
            // re-enter WriteJson for the same value.
            var wrappedValueSerializer = serializer.WithoutConverter(this);
            using (var stringWriter = new System.IO.StringWriter(wrappedValueSerializedToJson))
            using (JsonWriter jsonWriter = new JsonTextWriter(stringWriter))
                wrappedValueSerializer.Serialize(jsonWriter, value);

            // Going through a string makes the endpoint's own properties available as a JObject
            // that can be merged into the one holding the id.
            var valueAsJObject = JObject.Parse(wrappedValueSerializedToJson.ToString());
            jObj.Merge(valueAsJObject);
            jObj.WriteTo(writer);
        }

        public override Endpoint ReadJson(JsonReader reader,
            Type objectType,
            Endpoint? existingValue,
            bool hasExistingValue,
            JsonSerializer serializer)
        {
            // A JSON null returns null even though the declared return type is non-nullable.
            if (reader.TokenType == JsonToken.Null) return null!;

            var jObj = JObject.Load(reader);
            // A missing discriminator throws; only a present but unrecognised id falls through to
            // the StepPackageEndpoint default.
            var typeProperty =
                jObj.GetValue(TypeDesignatingPropertyName) ??
                throw new Exception($"Unable to determine type to deserialize. Missing property `{TypeDesignatingPropertyName}`");

            // A null token value is replaced with an empty string before the lookup.
            var typeValue = typeProperty.Value<string>() ?? string.Empty;
            var actualType = EndpointType(typeValue);

            // The original reader has already been consumed by JObject.Load, so the loaded object
            // is re-read through a fresh reader.
            using var r = jObj.CreateReader();
            // Deserializing without this converter keeps the call from coming back into ReadJson
            // for the concrete type.
            return (Endpoint)serializer.WithoutConverter(this).Deserialize(r, actualType)!;
        }

        /// <summary>
        /// Compares the id against each known target type in turn and returns the type for the
        /// first match.
        /// </summary>
        Type EndpointType(string? id)
        {
            if (id == AzureWebAppEndpoint.AzureWebAppDeploymentTargetType.Id)
            {
                return typeof(AzureWebAppEndpoint);
            }

            if (id == AzureCloudServiceEndpoint.AzureCloudServiceDeploymentTargetType.Id)
            {
                return typeof(AzureCloudServiceEndpoint);
            }

            if (id == AzureServiceFabricClusterEndpoint.AzureServiceFabricClusterDeploymentTargetType.Id)
            {
                return typeof(AzureServiceFabricClusterEndpoint);
            }

            if (id == KubernetesConstants.KubernetesDeploymentTargetType.Id)
            {
                return typeof(KubernetesEndpoint);
            }

            if (id == DeploymentTargetType.Ssh.Id)
            {
                return typeof(SshEndpoint);
            }

            if (id == CloudRegionEndpoint.CloudRegionDeploymentTargetType.Id)
            {
                return typeof(CloudRegionEndpoint);
            }

            if (id == KubernetesConstants.KubernetesTentacleDeploymentTargetType.Id)
            {
                return typeof(KubernetesTentacleEndpoint);
            }

            if (id == ListeningTentacleEndpoint.ListeningTentacleDeploymentTargetType.Id)
            {
                return typeof(ListeningTentacleEndpoint);
            }

            if (id == OfflineDropEndpoint.OfflineDropDeploymentTargetType.Id)
            {
                return typeof(OfflineDropEndpoint);
            }
            
            if (id == PollingTentacleEndpoint.PollingTentacleDeploymentTargetType.Id)
            {
                return typeof(PollingTentacleEndpoint);
            }
            
            if (id == AwsEcsClusterEndpoint.AwsEc2ClusterDeploymentTargetType.Id)
            {
                return typeof(AwsEcsClusterEndpoint);
            }

            // Fallback for every id not checked above.
            return typeof(StepPackageEndpoint);
        }
    }
}
