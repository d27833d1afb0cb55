/*
 * Spec section of an Argo CD Application: destination, project and the list of sources. Unlike the
 * other members, Sources has no JSON name attribute.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Domain
{
    public class ApplicationSpec
    {
        [JsonPropertyName("destination")]
        public Destination Destination { get; set; } = new();

        [JsonPropertyName("project")]
        public string Project { get; set; } = string.Empty;

        public List<ApplicationSource> Sources { get; set; } = new();
    }
}
