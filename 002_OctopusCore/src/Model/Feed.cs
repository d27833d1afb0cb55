/*
 * Stores a package feed's address and optional credentials, keeping the password AES-encrypted and
 * Base64-encoded with a key and IV derived from the username. SetCredentials encrypts,
 * DecryptPassword reverses it using the current Username, and GetCredentials turns the result into
 * network credentials. When no username is set, GetCredentials falls back to the process's default
 * network credentials.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Octopus.Core.Model
{
    public class Feed
    {
        public Feed(string name, string feedUri)
        {
            Name = name;
            FeedUri = feedUri;

            Username = string.Empty;
            EncryptedPassword = string.Empty;
        }

        public string Id { get; protected set; }
        public string Name { get; set; }
        public string FeedUri { get; set; }
        public string Username { get; set; }
        public string EncryptedPassword { get; set; }

        /// <summary>
        /// A blank username stores an empty encrypted password, so the plain-text password is
        /// dropped.
        /// </summary>
        public void SetCredentials(string username, string plainTextPassword)
        {
            Username = username ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(username))
            {
                EncryptedPassword = EncryptPassword(username, plainTextPassword);
            }
            else
            {
                EncryptedPassword = string.Empty;
            }
        }

        /// <summary>
        /// Returns null when no username is set; because the key comes from Username, changing
        /// Username without re-encrypting makes decryption use a different key.
        /// </summary>
        public string DecryptPassword()
        {
            if (string.IsNullOrWhiteSpace(Username))
            {
                return null;
            }

            return DecryptPassword(Username, EncryptedPassword);
        }

        public ICredentials GetCredentials()
        {
            if (string.IsNullOrWhiteSpace(Username))
            {
                return CredentialCache.DefaultNetworkCredentials;
            }

            return new NetworkCredential(Username, DecryptPassword());
        }

        static AesManaged CreateAlgorithm(string username)
        {
            // Pads the username to 32 characters with '4', keeps at most the first 32 UTF-8 bytes
            // as the key and the first 16 as the IV. For example, "alice" becomes "alice" followed
            // by 27 '4' characters, which is 32 bytes, so the IV is "alice" plus 11 '4'
            // characters.
            username = username.PadRight(32, '4');

            var utf8 = Encoding.UTF8.GetBytes(username);
            utf8 = utf8.Take(32).ToArray();  // Up to 256 bits

            return new AesManaged
            {
                Padding = PaddingMode.PKCS7,
                KeySize = 128,
                Key = utf8,
                IV = utf8.Take(16).ToArray() // First 128 bits
            };
        }

        static string EncryptPassword(string username, string plainTextPassword)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainTextPassword);

            byte[] encrypted;

            using (var algo = CreateAlgorithm(username))
            using (var encrypt = new MemoryStream())
            {
                // The CryptoStream must be disposed before the buffer is read, because disposal
                // writes the final PKCS7-padded block.
                using (var encryptor = new CryptoStream(encrypt, algo.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    encryptor.Write(plainTextBytes, 0, plainTextBytes.Length);
                }
                encrypted = encrypt.ToArray();
            }

            return Convert.ToBase64String(encrypted);
        }

        static string DecryptPassword(string username, string encryptedPassword)
        {
            // Convert.FromBase64String throws FormatException if the stored value is not valid
            // Base64.
            var encryptedBytes = Convert.FromBase64String(encryptedPassword);

            byte[] decrypted;

            using (var algo = CreateAlgorithm(username))
            using (var decrypt = new MemoryStream())
            {
                using (var dencryptor = new CryptoStream(decrypt, algo.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    dencryptor.Write(encryptedBytes, 0, encryptedBytes.Length);
                }
                decrypted = decrypt.ToArray();
            }

            return Encoding.UTF8.GetString(decrypted, 0, decrypted.Length);
        }

        /// <summary>
        /// Placeholder for references to a feed that no longer exists; a new instance is built on
        /// every access.
        /// </summary>
        public static Feed Deleted
        {
            get { return new Feed("(Deleted)", "") { Id = "feeds-null" }; }
        }
    }
}
