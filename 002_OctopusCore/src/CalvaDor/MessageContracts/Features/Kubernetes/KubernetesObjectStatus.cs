using System;
using Newtonsoft.Json.Linq;

namespace CalvaDor.MessageContracts.Features.Kubernetes;

/// <summary>
/// The last recorded status of one cluster object, its details as JSON and the manifest that
/// applied it.
/// </summary>
public class KubernetesObjectStatus
{
    public string Status { get; set; } = string.Empty;

    public string ClusterName { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Kind { get; set; } = string.Empty;

    public string Namespace { get; set; } = string.Empty;

    public JObject Data { get; set; } = new();

    public DateTimeOffset LastModified { get; set; }

    public KubernetesResourceManifestId ManifestId { get; set; } = default!;
}
