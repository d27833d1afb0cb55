namespace Octopus.Core.Features.Kubernetes;

/// <summary>
/// Exposed for extensions that need the attachment key of a stored JSON patch.
/// </summary>
public interface IHaveKubernetesJsonPatch
{
    /// <summary>
    /// For extensions
    /// </summary>
    JsonPatchAttachmentKey GetJsonPatchAttachmentKey();
}
