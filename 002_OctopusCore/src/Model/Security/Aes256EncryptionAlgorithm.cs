/*
 * Supplies the AES-256 CBC cipher with PKCS7 padding that SymmetricEncryptionAlgorithm uses, and
 * builds it from the salt stored with each value.
 */
using System.Linq;
using System.Security.Cryptography;

namespace Octopus.Core.Model.Security
{
    public class Aes256EncryptionAlgorithm : SymmetricEncryptionAlgorithm
    {
        protected override SymmetricAlgorithm CreateAlgorithm(byte[] salt)
        {
            var aes = CryptoConfig.AllowOnlyFipsAlgorithms ? (Aes)new AesCryptoServiceProvider() : new AesManaged();
            aes.Padding = PaddingMode.PKCS7;
            aes.KeySize = 256;
            // The 32-byte salt from SymmetricEncryptionAlgorithm fills the 256-bit key, and its
            // first 16 bytes form the 128-bit IV.
            aes.Key = salt;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.IV = salt.Take(16).ToArray();
            return aes;
        }
    }
}
