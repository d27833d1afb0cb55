/*
 * Restricts deployment Kubernetes resource manifests to principals with DeploymentView, leaving
 * creation, edits and deletion to the system. A single conventional restriction scopes that
 * permission by three values on each manifest: its EnvironmentId, ProjectId and TenantId. Unlike
 * some other definitions, it adds no second, unscoped restriction.
 */
using System;
using System.Linq.Expressions;
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class DeploymentKubernetesResourceManifestRestrictionDefinition : SpaceDocumentRestrictionDefinition<DeploymentKubernetesResourceManifest, KubernetesResourceManifestId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<DeploymentKubernetesResourceManifest, KubernetesResourceManifestId> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(
                convention => convention.View(Permission.DeploymentView).OnlySystemCanEdit().OnlySystemCanCreate().OnlySystemCanDelete(),
                scoping => scoping
                    .Environment(m => m.EnvironmentId)
                    .Project(m => m.ProjectId)
                    .Tenant(m => m.TenantId));
        }
    }
}
