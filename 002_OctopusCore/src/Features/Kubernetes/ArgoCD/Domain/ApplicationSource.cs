using System;
using System.Text.Json.Serialization;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Domain
{
    /// <summary>
    /// One source of the application: the repository and revision it is read from, and where in it
    /// (a path, a Helm chart, or only a named reference for other sources' value files).
    /// </summary>
    public class ApplicationSource
    {
        [JsonPropertyName("repoURL")]
        public Uri? RepoUrl { get; set; }

        [JsonPropertyName("targetRevision")]
        public string? TargetRevision { get; set; }

        [JsonPropertyName("path")]
        public string? Path { get; set; }

        [JsonPropertyName("chart")]
        public string? Chart { get; set; }

        [JsonPropertyName("ref")]
        public string? Ref { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("helm")]
        public HelmConfig? Helm { get; set; }
    }
}
