using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Domain
{
    /// <summary>
    /// Summary of what the application runs; the images start empty when none are reported.
    /// </summary>
    public class StatusSummary
    {
        [JsonPropertyName("images")]
        public List<string> Images { get; set; } = new();
    }
}
