/*
 * Holds the output of an encryption: the ciphertext bytes and the salt needed to decrypt them.
 */
namespace Octopus.Core.Model.Security
{
    public class EncryptResult
    {
        public EncryptResult(byte[] cipherText, byte[] salt)
        {
            CipherText = cipherText;
            Salt = salt;
        }

        public byte[] CipherText { get; private set; }
        public byte[] Salt { get; private set; }
    }
}
