/*
 * Kubernetes-style metadata of an Argo CD Application: name, namespace, uid and annotations.
 * Missing fields stay as empty strings, Guid.Empty and an empty dictionary rather than null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Domain
{
    public class Metadata
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("uid")]
        public Guid Uid { get; set; } = Guid.Empty;

        [JsonPropertyName("namespace")]
        public string Namespace { get; set; } = string.Empty;

        [JsonPropertyName("annotations")]
        public Dictionary<string, string> Annotations { get; set; } = new();
    }
}
