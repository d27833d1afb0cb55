/*
 * Builds Nancy's cryptography configuration from a master key. A passphrase key generator, built
 * from the key's UTF-8 text with 10000 iterations, supplies key material to an AES encryption
 * provider and an HMAC-SHA256 provider. GetDefault must be called with the key. It stores the key
 * in a static field and forces a Lazy that runs the initializer once, so one configuration is
 * shared by the whole process. The encryption provider puts a fresh random IV in front of each
 * ciphertext and Base64-encodes the result. Decryption splits that prefix off again and returns an
 * empty string for input it cannot handle.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Nancy.Cryptography;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Web.Infrastructure
{
    public class OctopusCryptographyConfig
    {
        /// <summary>
        /// Built at most once per process, on the first read of Value, from whatever masterKey
        /// holds at that moment.
        /// </summary>
        static readonly Lazy<CryptographyConfiguration> DefaultCryptographyConfiguration;
        static readonly ILog log = Log.Octopus();

        /// <summary>
        /// Set by GetDefault before the Lazy is forced and read by
        /// InitializeCryptographyConfiguration. Only the key from the first successful GetDefault
        /// call shapes the configuration; later calls with a different key still get the first
        /// result.
        /// </summary>
        static byte[] masterKey;

        static readonly byte[] Salt = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        static OctopusCryptographyConfig()
        {
            DefaultCryptographyConfiguration =
                new Lazy<CryptographyConfiguration>(InitializeCryptographyConfiguration);
        }

        static CryptographyConfiguration InitializeCryptographyConfiguration()
        {
            log.Trace("Initializing Nancy cryptography configuration");

            // Both providers below take their key bytes from this one generator.
            var keyGenerator = new PassphraseKeyGenerator(Encoding.UTF8.GetString(masterKey), Salt, 10000);

            return new CryptographyConfiguration(
                new OctopusEncryptionProvider(keyGenerator),
                new OctopusHmacProvider(keyGenerator));
        }

        public static CryptographyConfiguration GetDefault(byte[] savedMasterKey)
        {
            // A null key throws before the Lazy is touched. The cached configuration then stays
            // unbuilt, and a later call with a real key can still initialize it.
            masterKey = savedMasterKey ??
                        throw new ArgumentNullException("masterKey",
                            "The Octopus Master Key is null. Perhaps it hasn't been initialized properly?");
            return DefaultCryptographyConfiguration.Value;
        }
    }

    class OctopusEncryptionProvider : IEncryptionProvider
    {
        private readonly byte[] key;
        private readonly byte[] iv;

        public OctopusEncryptionProvider(IKeyGenerator keyGenerator)
        {
            // 32 bytes selects AES-256. The 16-byte iv is used only in Decrypt, as the length of
            // the prefix.
            this.key = keyGenerator.GetBytes(32);
            this.iv = keyGenerator.GetBytes(16);
        }

        public string Encrypt(string data)
        {
            using (var cryptoProvider = new AesCryptoServiceProvider())
            {
                // Each message gets its own random IV, which is written in clear as the first 16
                // bytes of the output.
                cryptoProvider.GenerateIV();
                var messageIv = cryptoProvider.IV;
                using (var transform = cryptoProvider.CreateEncryptor(key, messageIv))
                {
                    var dataAsBytes = Encoding.UTF8.GetBytes(data);
                    var cipherBytes = transform.TransformFinalBlock(dataAsBytes, 0, dataAsBytes.Length);
                    // Example: a 5-byte UTF-8 string pads to one 16-byte block, so the output is
                    // 16 + 16 = 32 bytes, which is 44 Base64 characters.
                    var output = new byte[messageIv.Length + cipherBytes.Length];
                    Buffer.BlockCopy(messageIv, 0, output, 0, messageIv.Length);
                    Buffer.BlockCopy(cipherBytes, 0, output, messageIv.Length, cipherBytes.Length);
                    return Convert.ToBase64String(output);
                }
            }
        }

        public string Decrypt(string data)
        {
            try
            {
                using (var cryptoProvider = new AesCryptoServiceProvider())
                {
                    var dataAsBytes = Convert.FromBase64String(data);
                    if (dataAsBytes.Length < iv.Length)
                    {
                        return string.Empty;
                    }
                    // The first iv.Length bytes are the IV written by Encrypt; the remaining bytes
                    // are the ciphertext.
                    var messageIv = new byte[iv.Length];
                    Buffer.BlockCopy(dataAsBytes, 0, messageIv, 0, messageIv.Length);
                    using (var transform = cryptoProvider.CreateDecryptor(key, messageIv))
                    {
                        return Encoding.UTF8.GetString(transform.TransformFinalBlock(dataAsBytes, messageIv.Length,
                            dataAsBytes.Length - messageIv.Length));
                    }
                }
            }
            catch (FormatException)
            {
                // Malformed Base64 and ciphertext that fails to decrypt both return an empty
                // string instead of throwing, the same as input that is too short.
                return string.Empty;
            }
            catch (CryptographicException)
            {
                return string.Empty;
            }
        }
    }

    class OctopusHmacProvider : IHmacProvider
    {
        /// <summary>
        /// 64 key bytes for HMAC-SHA256, which is that algorithm's block size.
        /// </summary>
        const int KeySize = 64;

        private readonly byte[] key;

        /// <summary>
        /// Without a generator, the key comes from RandomKeyGenerator, so each instance made this
        /// way has its own key.
        /// </summary>
        public OctopusHmacProvider() : this(new RandomKeyGenerator())
        {
        }

        public OctopusHmacProvider(IKeyGenerator keyGenerator)
        {
            key = keyGenerator.GetBytes(KeySize);
            using (var algorithm = new HMACSHA256(key))
            {
                // HashSize is given in bits, so SHA-256 gives 256 / 8 = 32 bytes for HmacLength.
                HmacLength = algorithm.HashSize / 8;
            }
        }

        public int HmacLength { get; }

        public byte[] GenerateHmac(string data)
        {
            return GenerateHmac(Encoding.UTF8.GetBytes(data));
        }

        public byte[] GenerateHmac(byte[] data)
        {
            // A new HMAC object is created for each call, so concurrent requests never share hash
            // state.
            using (var algorithm = new HMACSHA256(key))
            {
                return algorithm.ComputeHash(data);
            }
        }
    }
}
