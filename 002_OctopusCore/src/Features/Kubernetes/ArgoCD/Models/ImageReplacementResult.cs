namespace Octopus.Core.Features.Kubernetes.ArgoCD.Models;

/// <summary>
/// One document after its image references were replaced: its new contents and the references
/// written into it (empty when nothing changed).
/// </summary>
public record ImageReplacementResult(string UpdatedContents, HashSet<string> UpdatedImageReferences);
