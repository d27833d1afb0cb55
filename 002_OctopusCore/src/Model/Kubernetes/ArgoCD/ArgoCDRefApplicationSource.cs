/*
 * Argo CD application source identified by a Ref value instead of a path, kept alongside the
 * fields held by ArgoCDApplicationSource.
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
    public class ArgoCDRefApplicationSource : ArgoCDApplicationSource
    {
        private ArgoCDRefApplicationSource(
            SpaceId? spaceId,
            ProjectId? projectId,
            DeploymentEnvironmentId? environmentId,
            TenantId? tenantId,
            Uri repositoryUrl,
            string targetRevision,
            string @ref,
            string name,
            string syncRevision,
            int index) : base(spaceId, projectId, environmentId, tenantId, repositoryUrl, targetRevision, name, syncRevision, index)
        {
            Ref = @ref;
        }

        /// <summary>
        /// Entity-based entry point: the space id is required, while project, environment and
        /// tenant each become a null id when absent.
        /// </summary>
        public ArgoCDRefApplicationSource(
            SpaceId spaceId,
            Project? project,
            DeploymentEnvironmentBase? environment,
            Tenant? tenant,
            Uri repositoryUrl,
            string targetRevision,
            string @ref,
            string name,
            string syncRevision,
            int index) : this(
                spaceId,
                project?.Id.ToProjectId(),
                environment?.Id.ToDeploymentEnvironmentId(),
                tenant?.Id.ToTenantId(),
                repositoryUrl,
                targetRevision,
                @ref,
                name,
                syncRevision,
                index)
        {
        }

        /// <summary>
        /// The setter is private, so Ref is assigned only inside this class.
        /// </summary>
        public string Ref { get; private set; }
    }
}
