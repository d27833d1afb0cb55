/*
 * Controls access to Kubernetes resource manifests captured for runbook runs, keyed by
 * KubernetesResourceManifestId. Reading needs RunbookRunView, and only the system may edit, create
 * or delete them.
 */
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Kubernetes;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class RunbookRunKubernetesResourceManifestRestrictionDefinition : SpaceDocumentRestrictionDefinition<RunbookRunKubernetesResourceManifest, KubernetesResourceManifestId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<RunbookRunKubernetesResourceManifest, KubernetesResourceManifestId> restrictionBuilder)
            => restrictionBuilder.AddConventionalRestriction(
                convention => convention
                    .View(Permission.RunbookRunView)
                    .OnlySystemCanEdit()
                    .OnlySystemCanCreate()
                    .OnlySystemCanDelete(),
                scoping => scoping
                    .Environment(m => m.EnvironmentId)
                    .Project(m => m.ProjectId)
                    .Tenant(m => m.TenantId)
            );
    }
}
