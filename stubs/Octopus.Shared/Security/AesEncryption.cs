// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Security.Cryptography;
using System.Text;

namespace Octopus.Shared.Security;

/// <summary>
/// Encrypts text with a password for the machines a deployment runs on (variables files, script
/// files, export packages): AES-256-CBC with a key drawn from the password by PBKDF2, and a
/// random IV written in front of the ciphertext.
/// </summary>
public class AesEncryption
{
    const int PasswordHashIterations = 1000;
    static readonly byte[] PasswordSalt = Encoding.UTF8.GetBytes("Octopus.Shared.AesEncryption");
    readonly byte[] key;

    public AesEncryption(string password)
    {
        key = GetEncryptionKey(password);
    }

    public byte[] Encrypt(string plaintext)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.GenerateIV();
        var ciphertext = aes.EncryptCbc(Encoding.UTF8.GetBytes(plaintext), aes.IV);
        return aes.IV.Concat(ciphertext).ToArray();
    }

    public string Decrypt(byte[] encrypted)
    {
        if (encrypted.Length < 16) throw new CryptographicException("The encrypted data is too short to hold its IV.");
        using var aes = Aes.Create();
        aes.Key = key;
        return Encoding.UTF8.GetString(aes.DecryptCbc(encrypted.AsSpan(16), encrypted.AsSpan(0, 16)));
    }

    /// <summary>The 256-bit key the password stands for.</summary>
    public static byte[] GetEncryptionKey(string password)
    {
        if (password == null) throw new ArgumentNullException(nameof(password));
        return Rfc2898DeriveBytes.Pbkdf2(password, PasswordSalt, PasswordHashIterations, HashAlgorithmName.SHA256, 32);
    }
}
