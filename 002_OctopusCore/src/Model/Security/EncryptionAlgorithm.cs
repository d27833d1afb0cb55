/*
 * Contract for encrypting text; Decrypt takes back the ciphertext and salt that Encrypt returned.
 */
namespace Octopus.Core.Model.Security
{
    public abstract class EncryptionAlgorithm
    {
        public abstract EncryptResult Encrypt(string plainText);

        public abstract string Decrypt(byte[] cipherText, byte[] salt);
    }
}
