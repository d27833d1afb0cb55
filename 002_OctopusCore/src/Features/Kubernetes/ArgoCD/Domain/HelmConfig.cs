/*
 * Helm settings of an Argo CD source: the list of value file paths, empty by default.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Domain
{
    public class HelmConfig
    {
        [JsonPropertyName("valueFiles")]
        public List<string> ValueFiles { get; set; } = new();
    }
}
