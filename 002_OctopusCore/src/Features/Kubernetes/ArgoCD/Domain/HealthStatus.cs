/*
 * Health section of an Argo CD status: the state is read from its enum name as a string and is
 * NotApplicable when absent.
 */
using System.Text.Json.Serialization;
using Octopus.Core.Model.Kubernetes.ArgoCD;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Domain
{
    public class HealthStatus
    {
        [JsonPropertyName("status")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ArgoCDApplicationHealthStatus Status { get; set; } = ArgoCDApplicationHealthStatus.NotApplicable;
    }
}
