/*
 * Root model of an Argo CD Application read from JSON, with metadata, spec and status each
 * starting as an empty instance so a document that omits a section still leaves that property set.
 */
using System.Text.Json.Serialization;
using Octopus.Core.Features.Kubernetes.ArgoCD.Domain.Converters;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Domain
{
    public class Application
    {
        [JsonPropertyName("metadata")]
        public Metadata Metadata { get; set; } = new();

        [JsonPropertyName("spec")]
        [JsonConverter(typeof(ApplicationSpecPropertyConverter))]
        public ApplicationSpec Spec { get; set; } = new();

        [JsonPropertyName("status")]
        [JsonConverter(typeof(ApplicationStatusConverter))]
        public ApplicationStatus Status { get; set; } = new();
    }
}
