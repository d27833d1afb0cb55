namespace Octopus.Core.Features.Kubernetes;

/// <summary>
/// The JSON patch repository kept in the encrypted attachment store (AttachmentStoreJsonPatchRepository).
/// </summary>
public interface IAttachmentStoreJsonPatchRepository : IJsonPatchRepository
{
}
