using System.IO;
using System.Text;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.MasterKey;

/// <summary>
/// String and stored-bytes forms of the master key encryption: strings are encrypted as their
/// UTF-8 bytes, and the byte forms use the streaming ciphertext layout in both directions.
/// </summary>
public static class MasterKeyEncryptionExtensionMethods
{
    public static EncryptedBytes StringToCiphertext(this IMasterKeyEncryption encryption, string plaintext)
        => encryption.ToCiphertext(Encoding.UTF8.GetBytes(plaintext));

    public static string ToPlaintextString(this IMasterKeyEncryption encryption, EncryptedBytes encrypted)
        => Encoding.UTF8.GetString(encryption.ToPlaintext(encrypted));

    public static byte[] ToEncryptedBytes(this IMasterKeyEncryption encryption, byte[] plaintext)
    {
        using var ciphertext = encryption.ReadAsCiphertext(new MemoryStream(plaintext));
        using var buffer = new MemoryStream();
        ciphertext.CopyTo(buffer);
        return buffer.ToArray();
    }

    public static byte[] ToDecryptedBytes(this IMasterKeyEncryption encryption, Stream ciphertext)
    {
        using var plaintext = encryption.ReadAsPlaintext(ciphertext);
        using var buffer = new MemoryStream();
        plaintext.CopyTo(buffer);
        return buffer.ToArray();
    }
}
