namespace Octopus.Core.Features.Kubernetes.ArgoCD.Models;

/// <summary>
/// What an image update did to an application's source: the image references it wrote (empty when
/// every image was already at the requested tag).
/// </summary>
public record YamlImageUpdateResult(HashSet<string> UpdatedImages);
