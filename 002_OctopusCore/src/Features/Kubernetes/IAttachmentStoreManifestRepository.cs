namespace Octopus.Core.Features.Kubernetes;

/// <summary>
/// The manifest repository kept in the encrypted attachment store (AttachmentStoreManifestRepository).
/// </summary>
public interface IAttachmentStoreManifestRepository : IManifestRepository
{
}
