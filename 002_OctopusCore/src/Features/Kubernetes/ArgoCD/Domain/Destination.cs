using System.Text.Json.Serialization;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Domain
{
    /// <summary>
    /// The cluster and namespace the application deploys into.
    /// </summary>
    public class Destination
    {
        [JsonPropertyName("server")]
        public string? Server { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("namespace")]
        public string? Namespace { get; set; }
    }
}
