/*
 * Applies a list of container image references and returns a replacement result.
 */
using Octopus.Core.Features.Kubernetes.ArgoCD.Models;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public interface IContainerImageReplacer
{
    ImageReplacementResult UpdateImages(List<ContainerImageReference> imagesToUpdate);
}
