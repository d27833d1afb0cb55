/*
 * Argo CD application source that points at a directory in a repository, adding a Path to the
 * fields kept by ArgoCDApplicationSource.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Kubernetes.ArgoCD
{
    public class ArgoCDDirectoryApplicationSource : ArgoCDApplicationSource
    {
        /// <summary>
        /// Takes ids already in typed form, so the space id may be null here even though the public
        /// constructor requires one; all common fields go to the base class.
        /// </summary>
        private ArgoCDDirectoryApplicationSource(
            SpaceId? spaceId,
            ProjectId? projectId,
            DeploymentEnvironmentId? environmentId,
            TenantId? tenantId,
            Uri repositoryUrl,
            string targetRevision,
            string path,
            string name,
            string syncRevision,
            int index) : base(spaceId, projectId, environmentId, tenantId, repositoryUrl, targetRevision, name, syncRevision, index)
        {
            Path = path;
        }

        /// <summary>
        /// Builds the typed ids from domain objects; each null project, environment or tenant
        /// becomes a null id, so any of them may be left unset.
        /// </summary>
        public ArgoCDDirectoryApplicationSource(
            SpaceId spaceId,
            Project? project,
            DeploymentEnvironmentBase? environment,
            Tenant? tenant,
            Uri repositoryUrl,
            string targetRevision,
            string path,
            string name,
            string syncRevision,
            int index) : this(
                spaceId,
                project?.Id.ToProjectId(),
                environment?.Id.ToDeploymentEnvironmentId(),
                tenant?.Id.ToTenantId(),
                repositoryUrl,
                targetRevision,
                path,
                name,
                syncRevision,
                index)
        {
        }

        /// <summary>
        /// Settable only inside this class; ArgoCDDirectorySourceEntityTypeConfiguration stores it
        /// in a column also named Path.
        /// </summary>
        public string Path { get; private set; }
    }
}
