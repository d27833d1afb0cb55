/*
 * Argo CD application source for a Helm chart. It holds the chart Path and a list of value files
 * alongside the fields kept by ArgoCDApplicationSource.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Kubernetes.ArgoCD
{
    public class ArgoCDHelmApplicationSource : ArgoCDApplicationSource
    {
        /// <summary>
        /// Typed-id constructor; the space, project, environment and tenant ids pass straight to
        /// the base class, and ValueFiles always starts as an empty list.
        /// </summary>
        private ArgoCDHelmApplicationSource(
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
            ValueFiles = new List<string>();
        }

        /// <summary>
        /// Converts the optional project, environment and tenant to their typed ids, null for each
        /// absent one, and hands off to the private constructor.
        /// </summary>
        public ArgoCDHelmApplicationSource(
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

        public string Path { get; private set; }
        /// <summary>
        /// Empty after construction; the setter is private, so the list reference is replaced only
        /// by ChangeValueFiles.
        /// </summary>
        public List<string> ValueFiles { get; private set; }

        /// <summary>
        /// Copies the input into a new list, so later changes to the caller's collection do not
        /// show up here; an empty sequence clears the files.
        /// </summary>
        public void ChangeValueFiles(IEnumerable<string> valueFiles) => ValueFiles = new List<string>(valueFiles);
    }
}
