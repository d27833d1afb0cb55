/*
 * Mutable data shapes describing an ArgoCD application and each of its sources. An
 * ArgoCDApplicationResource holds an array of ArgoCDApplicationSourceResource entries, and each
 * entry ties one source to a project, environment and tenant along with its git location and any
 * matched credential. Both classes copy every constructor argument into a settable property with
 * no validation, so nulls or an empty Sources array pass straight through.
 */
using System.Collections.ObjectModel;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    public class ArgoCDApplicationResource
    {
        public ArgoCDApplicationResource(
            ArgoCDApplicationId id,
            SpaceId spaceId,
            string name,
            KubernetesNamespace kubernetesNamespace,
            ReadOnlyDictionary<string, string> annotations,
            ArgoCDGatewayId argoCDGatewayId,
            ArgoCDApplicationSourceResource[] source)
        {
            Id = id;
            SpaceId = spaceId;
            Name = name;
            KubernetesNamespace = kubernetesNamespace;
            Annotations = annotations;
            // The constructor parameter is named source but it fills Sources. The array reference
            // is stored as given, so later edits to the caller's array show up here.
            Sources = source;
            ArgoCDGatewayId = argoCDGatewayId;
        }

        public ArgoCDApplicationId Id { get; set; }
        public SpaceId SpaceId { get; set; }
        public string Name { get; set; }
        public KubernetesNamespace KubernetesNamespace { get; set; }
        public ReadOnlyDictionary<string, string> Annotations { get; set; }
        public ArgoCDApplicationSourceResource[] Sources { get; set; }
        public ArgoCDGatewayId ArgoCDGatewayId { get; set; }
    }

    /// <summary>
    /// One source of an application. Index records whatever position the caller supplied, and
    /// nothing here checks it against the slot the entry occupies in Sources.
    /// </summary>
    public class ArgoCDApplicationSourceResource
    {
        public ArgoCDApplicationSourceResource(
            int index,
            ProjectId projectId,
            DeploymentEnvironmentId environmentId,
            TenantId tenantId,
            string repositoryUrl,
            string targetRevision,
            bool requiresGitCredential,
            IMatchedGitCredential? bestMatchedGitCredential,
            string? name,
            string? path,
            string? @ref,
            string[]? valueFiles,
            SourceType? sourceType)
        {
            ProjectId = projectId;
            EnvironmentId = environmentId;
            TenantId = tenantId;
            RepositoryUrl = repositoryUrl;
            TargetRevision = targetRevision;
            RequiresGitCredential = requiresGitCredential;
            BestMatchedGitCredential = bestMatchedGitCredential;
            Name = name;
            Index = index;
            Path = path;
            // The parameter is written @ref because ref is a C# keyword, and the @ prefix lets it
            // be used as an identifier.
            Ref = @ref;
            ValueFiles = valueFiles;
            SourceType = sourceType;
        }

        public ProjectId ProjectId { get; set; }
        public DeploymentEnvironmentId EnvironmentId { get; set; }
        public TenantId TenantId { get; set; }
        public string RepositoryUrl { get; set; }
        public string TargetRevision { get; set; }
        public bool RequiresGitCredential { get; set; }
        /// <summary>
        /// Null when no credential was matched. Nothing here links it to RequiresGitCredential, so
        /// a source can require a credential and still have none matched.
        /// </summary>
        public IMatchedGitCredential? BestMatchedGitCredential { get; set; }
        public string? Name { get; set; }
        public int Index { get; set; }
        public string? Path { get; set; }
        public string? Ref { get; set; }
        public string[]? ValueFiles { get; set; }
        public SourceType? SourceType { get; set; }
    }
}
