/*
 * Locates a stored manifest by attachment store key, optionally paired with a manifest ID.
 */
#nullable enable
using CalvaDor.MessageContracts.Features.Kubernetes;

namespace Octopus.Core.Features.Kubernetes;

public record ManifestAttachmentKey(string AttachmentStoreKey, ManifestId? ManifestId)
{
    /// <summary>
    /// Builds a key whose ManifestId is null.
    /// </summary>
    public static ManifestAttachmentKey ForAttachmentStoreOnly(string attachmentStoreKey)
    {
        return new ManifestAttachmentKey(attachmentStoreKey, null);
    }
}
