/*
 * Middle level of a diff response: one deployment step, named and identified by its action id,
 * with the diff entries for its manifests. DiffResources is typed as the abstract base, so all
 * four entry kinds can appear.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts.Diffs
{
    public class KubernetesResourceManifestDeploymentStepDiffsResource
    {
        public KubernetesResourceManifestDeploymentStepDiffsResource(string stepName, DeploymentActionId actionId, List<KubernetesResourceManifestDiffResource> diffResources)
        {
            StepName = stepName;
            ActionId = actionId;
            DiffResources = diffResources;
        }

        public string StepName { get; }
        public DeploymentActionId ActionId { get; }
        public List<KubernetesResourceManifestDiffResource> DiffResources { get; }
    }
}
