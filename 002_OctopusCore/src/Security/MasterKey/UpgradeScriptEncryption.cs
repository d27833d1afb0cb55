/*
 * Adapts master key encryption to the upgrader's interface. Strings are UTF-8 encoded, encrypted
 * and carried as base64, and Decrypt reverses those steps in the opposite order. The stream
 * methods wrap the given stream for writing ciphertext or reading plaintext.
 */
using System.IO;
using System.Text;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.MasterKey
{
    public class UpgradeScriptEncryption : Octopus.Upgraders.IUpgradeScriptEncryption
    {
        readonly IMasterKeyEncryption masterKeyEncryption;

        public UpgradeScriptEncryption(IMasterKeyEncryption masterKeyEncryption)
        {
            this.masterKeyEncryption = masterKeyEncryption;
        }

        public string Encrypt(string plaintext)
        {
            var bytes = Encoding.UTF8.GetBytes(plaintext);
            var encrypted = masterKeyEncryption.ToCiphertext(bytes);
            // The base64 form comes from EncryptedBytes, so Decrypt must read it back with
            // EncryptedBytes.FromBase64.
            return encrypted.ToBase64();
        }

        public string Decrypt(string ciphertext)
        {
            var encryptedBytes = EncryptedBytes.FromBase64(ciphertext);
            var decryptedBytes = masterKeyEncryption.ToPlaintext(encryptedBytes);
            return Encoding.UTF8.GetString(decryptedBytes);
        }

        public Stream CreateEncryptingStream(Stream output)
        {
            return masterKeyEncryption.WriteCiphertextTo(output);
        }

        public Stream CreateDecryptingStream(Stream input)
        {
            return masterKeyEncryption.ReadAsPlaintext(input);
        }
    }
}
