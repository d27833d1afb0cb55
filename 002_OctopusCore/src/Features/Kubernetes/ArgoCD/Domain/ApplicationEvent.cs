using System.Text.Json.Serialization;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Domain
{
    /// <summary>
    /// A watch event the gateway relays: its type (ADDED, MODIFIED or DELETED) and the application
    /// as it is after the event.
    /// </summary>
    public class ApplicationEvent
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = string.Empty;

        [JsonPropertyName("application")]
        public Application Application { get; set; } = new();
    }
}
