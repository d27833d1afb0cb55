/*
 * Sync section of an Argo CD status: the sync state, read from its enum name, and one revision per
 * source, empty unless set.
 */
using System.Text.Json.Serialization;
using Octopus.Core.Model.Kubernetes.ArgoCD;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Domain
{
    public class SyncStatus
    {
        [JsonPropertyName("status")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ArgoCDApplicationSyncStatus Status { get; set; }

        public string[] Revisions { get; set; } = [];
    }
}
