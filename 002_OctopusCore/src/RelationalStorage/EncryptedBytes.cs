/*
 * Pairs a ciphertext with its salt and round-trips both through one string. The string is two
 * Base64 parts joined by '|', which FromBase64 splits apart again.
 */
using System;

namespace Octopus.Core.RelationalStorage
{
    public class EncryptedBytes
    {
        public EncryptedBytes(byte[] ciphertext, byte[] salt)
        {
            // Both arrays are required; a null for either throws, so an instance never holds only
            // one half.
            Ciphertext = ciphertext ?? throw new ArgumentNullException(nameof(ciphertext));
            Salt = salt ?? throw new ArgumentNullException(nameof(salt));
        }

        public byte[] Ciphertext { get; }

        public byte[] Salt { get; }

        public string ToBase64()
        {
            var ciphertextBase64 = Convert.ToBase64String(Ciphertext);
            var saltBase64 = Convert.ToBase64String(Salt);
            return $"{ciphertextBase64}|{saltBase64}";
        }

        public static EncryptedBytes FromBase64(string base64)
        {
            // The Base64 alphabet has no '|', so a string from ToBase64 splits into exactly two
            // parts. Input without a '|' fails on parts[1] with an IndexOutOfRangeException.
            var parts = base64.Split('|');
            var ciphertext = Convert.FromBase64String(parts[0]);
            var salt = Convert.FromBase64String(parts[1]);
            return new EncryptedBytes(ciphertext, salt);
        }
    }
}
