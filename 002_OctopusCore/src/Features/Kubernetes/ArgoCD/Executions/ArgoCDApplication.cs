/*
 * Holds one Argo CD application's data for an execution: id, name, source repository URLs,
 * gateway, namespace, manifest text, default registry, staleness and source count, with deep
 * cloning generated from the attribute.
 */
using System;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Executions;

[GenerateIDeepCloneable]
public partial class ArgoCDApplication
{
    public ArgoCDApplication(
        string id,
        string name,
        Uri[] repoUrls,
        ArgoCDGatewayId argoCDGatewayId,
        KubernetesNamespace kubernetesNamespace,
        string manifest,
        string defaultRegistry,
        bool isStale,
        int sourceCount)
    {
        Id = id;
        Name = name;
        RepoUrls = repoUrls;
        ArgoCDGatewayId = argoCDGatewayId;
        KubernetesNamespace = kubernetesNamespace;
        Manifest = manifest;
        DefaultRegistry = defaultRegistry;
        IsStale = isStale;
        SourceCount = sourceCount;
    }
    public string Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Read by ArgoCDActionCustomProperties.GetGitCredentialsToResolve to decide which repositories
    /// need credentials.
    /// </summary>
    public Uri[] RepoUrls { get; set; }
    public ArgoCDGatewayId ArgoCDGatewayId { get; set; }
    public KubernetesNamespace KubernetesNamespace { get; set; }
    public string Manifest { get; set; }
    /// <summary>
    /// Not assigned by the constructor, so it stays null until set directly.
    /// </summary>
    public string WebUIUri { get; set; }
    public string DefaultRegistry { get; set; }
    public bool IsStale { get; set; }
    public int SourceCount { get; set; }
}
