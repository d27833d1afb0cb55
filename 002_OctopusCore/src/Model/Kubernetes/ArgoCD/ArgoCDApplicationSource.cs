/*
 * Describes one source of an Argo CD application: its scoping project, environment and tenant ids,
 * plus repository details such as URL, revisions, path, ref and value files. The public
 * constructor takes the project, environment and tenant entities and reduces each to its id, then
 * chains to the protected constructor, which takes the ids directly. The source is keyed by its
 * owning application's id and its Index. It has no update methods, so a change is made by building
 * new sources and passing them to ArgoCDApplication.ChangeApplicationSources.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Kubernetes.ArgoCD
{
    [SkipAutomaticAuditing]
    [Table("ArgoCDApplicationSource")]
    public class ArgoCDApplicationSource : IMayHaveSpace, IAmExcludedFromAuditFilterDocumentTypes, IId<ArgoCDApplicationSourceId>
    {
        /// <summary>
        /// Optional repository details default to null, so callers of this overload may omit them.
        /// </summary>
        protected ArgoCDApplicationSource(
            SpaceId spaceId,
            ProjectId? projectId,
            DeploymentEnvironmentId? environmentId,
            TenantId? tenantId,
            Uri? repositoryUrl,
            string? targetRevision,
            string? name,
            string? syncRevision,
            int index,
            string? path = null,
            string? @ref = null,
            SourceType? sourceType = null,
            IList<string>? valueFiles = null)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            EnvironmentId = environmentId;
            TenantId = tenantId;
            RepositoryUrl = repositoryUrl;
            TargetRevision = targetRevision;
            Name = name;
            SyncRevision = syncRevision;
            Index = index;
            Path = path;
            Ref = @ref;
            SourceType = sourceType;
            ValueFiles = valueFiles;
        }

        /// <summary>
        /// A null project, environment or tenant yields a null id, which the owning application's
        /// ProjectIds, EnvironmentIds and TenantIds then skip.
        /// </summary>
        public ArgoCDApplicationSource(
            SpaceId spaceId,
            Project? project,
            DeploymentEnvironmentBase? environment,
            Tenant? tenant,
            Uri? repositoryUrl,
            string? targetRevision,
            string? name,
            string? syncRevision,
            int index,
            string? path,
            string? @ref,
            SourceType? sourceType,
            IReadOnlyCollection<string>? valueFiles)
            : this(
            spaceId,
            project?.Id.ToProjectId(),
            environment?.Id.ToDeploymentEnvironmentId(),
            tenant?.Id.ToTenantId(),
            repositoryUrl,
            targetRevision,
            name,
            syncRevision,
            index,
            path,
            @ref,
            sourceType,
            valueFiles?.ToList())
        {
        }

        public SpaceId SpaceId { get; private set; }
        public ProjectId? ProjectId { get; private set; }
        public DeploymentEnvironmentId? EnvironmentId { get; private set; }
        public TenantId? TenantId { get; private set; }
        /// <summary>
        /// Neither constructor sets this value. It is the foreign key that the application's
        /// configuration maps, so it is filled through that relationship rather than here.
        /// </summary>
        public ArgoCDApplicationId ArgoCDApplicationId { get; private set; }
        /// <summary>
        /// This is the position among the application's sources. It is used to sort
        /// ApplicationSources, to match sources when they are replaced, and as part of the key.
        /// </summary>
        public int Index { get; private set; }
        // The source has no id column of its own: its key is the owning application and its position.
        ArgoCDApplicationSourceId IId<ArgoCDApplicationSourceId>.Id => new($"{ArgoCDApplicationId?.Value}/{Index}");
        public Uri? RepositoryUrl { get; private set; }
        public string? TargetRevision { get; private set; }
        public SourceType? SourceType { get; private set; }
        public string? Name { get; private set; }
        public string? SyncRevision { get; private set; }
        public string? Path { get; private set; }
        public string? Ref { get; private set; }

        public IList<string>? ValueFiles { get; private set; }
    }

    public class ArgoCDApplicationSourceEntityTypeConfiguration : IEntityTypeConfiguration<ArgoCDApplicationSource>
    {
        public void Configure(EntityTypeBuilder<ArgoCDApplicationSource> builder)
        {
            // Two sources of the same application cannot share an Index.
            builder.HasKey(e => new { e.ArgoCDApplicationId, e.Index });
        }
    }
}
