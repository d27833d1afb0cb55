/*
 * Top level of a diff response: one deployment, given by id and display name, with its per-step
 * diffs. The properties are get-only, but StepDiffs keeps the List passed in, so later changes to
 * that list show through.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts.Diffs
{
    public class KubernetesResourceManifestDeploymentDiffsResource
    {
        public KubernetesResourceManifestDeploymentDiffsResource(DeploymentId deploymentId, string name, List<KubernetesResourceManifestDeploymentStepDiffsResource> stepDiffs)
        {
            DeploymentId = deploymentId;
            Name = name;
            StepDiffs = stepDiffs;
        }

        public DeploymentId DeploymentId { get; }
        public string Name { get; }
        public List<KubernetesResourceManifestDeploymentStepDiffsResource> StepDiffs { get; }
    }
}
