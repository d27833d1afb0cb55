/*
 * Status section of an Argo CD Application as read from JSON: reconcile time, sync and health
 * state, per-source types, summary and resources. Nested objects and lists start as empty
 * instances, and ReconciledAt stays null when it is absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using NodaTime;
using Octopus.Core.Features.Kubernetes.ArgoCD.Domain.Converters;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Domain
{
    public class ApplicationStatus
    {
        [JsonPropertyName("reconciledAt")]
        public Instant? ReconciledAt { get; set; }

        [JsonPropertyName("sync")]
        [JsonConverter(typeof(SyncStatusConverter))]
        public SyncStatus Sync { get; set; } = new();

        [JsonPropertyName("health")]
        public HealthStatus Health { get; set; } = new();

        /// <summary>
        /// Read by position against Spec.Sources, and used only when both lists have the same
        /// count.
        /// </summary>
        [JsonPropertyName("sourceTypes")]
        public List<string> SourceTypes { get; set; } = new();

        [JsonPropertyName("summary")]
        public StatusSummary Summary { get; set; } = new();

        [JsonPropertyName("resources")]
        public List<StatusResource> Resources { get; set; } = new();
    }
}
