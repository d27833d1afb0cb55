namespace Octopus.Core.Features.Kubernetes.ArgoCD.Models;

/// <summary>
/// The outcome of rewriting an application's files: the new contents of each changed file, keyed by
/// its path in the repository, and the image references that were written into them.
/// </summary>
public record ImageUpdateChanges(Dictionary<string, string> UpdatedFiles, HashSet<string> UpdatedImageReferences);
