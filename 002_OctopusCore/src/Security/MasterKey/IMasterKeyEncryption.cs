/*
 * Encrypts and decrypts with one key, either whole byte arrays to EncryptedBytes and back, or
 * through wrapping streams. leaveOpen defaults to false on the two stream methods that take it.
 */
using Octopus.Core.RelationalStorage;
using System.IO;

namespace Octopus.Core.Security.MasterKey;

public interface IMasterKeyEncryption
{
    EncryptedBytes ToCiphertext(byte[] plaintext);
    byte[] ToPlaintext(EncryptedBytes encrypted);

    Stream ReadAsCiphertext(Stream plaintext);
    Stream ReadAsPlaintext(Stream ciphertext, bool leaveOpen = false);
    Stream WriteCiphertextTo(Stream stream, bool leaveOpen = false);
}
