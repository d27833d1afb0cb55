namespace Octopus.Core.Features.Kubernetes;

/// <summary>
/// Exposed for extensions that need the attachment key of a stored manifest.
/// </summary>
public interface IHaveKubernetesManifest
{
    /// <summary>
    /// For extensions
    /// </summary>
    ManifestAttachmentKey GetManifestAttachmentKey();
}
