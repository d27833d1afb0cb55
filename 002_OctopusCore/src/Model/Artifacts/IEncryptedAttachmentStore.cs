namespace Octopus.Core.Model.Artifacts;

/// <summary>
/// An attachment store whose bodies are kept encrypted with the master key: Put takes plaintext and
/// writes ciphertext, Get reads ciphertext and returns plaintext. Keys, existence checks, deletion and
/// the root directory are those of the store beneath it.
/// </summary>
public interface IEncryptedAttachmentStore : IAttachmentStore
{
}
