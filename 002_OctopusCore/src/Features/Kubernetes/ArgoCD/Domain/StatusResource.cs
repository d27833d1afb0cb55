/*
 * Holds one managed resource as it appears in the status JSON. Each property binds to the
 * lower-case name in its attribute; a field that is absent stays null, and the status is kept as
 * free text rather than parsed.
 */
using System.Text.Json.Serialization;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Domain
{
    /// <summary>
    /// One cluster resource the application manages, with its sync status.
    /// </summary>
    public class StatusResource
    {
        [JsonPropertyName("group")]
        public string? Group { get; set; }

        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("kind")]
        public string? Kind { get; set; }

        [JsonPropertyName("namespace")]
        public string? Namespace { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("status")]
        public string? Status { get; set; }
    }
}
