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
        static readonly Lazy<CryptographyConfiguration> DefaultCryptographyConfiguration;
        static readonly ILog log = Log.Octopus();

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

            var keyGenerator = new PassphraseKeyGenerator(Encoding.UTF8.GetString(masterKey), Salt, 10000);

            return new CryptographyConfiguration(
                new OctopusEncryptionProvider(keyGenerator),
                new OctopusHmacProvider(keyGenerator));
        }

        public static CryptographyConfiguration GetDefault(byte[] savedMasterKey)
        {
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
            this.key = keyGenerator.GetBytes(32);
            this.iv = keyGenerator.GetBytes(16);
        }

        public string Encrypt(string data)
        {
            using (var cryptoProvider = new AesCryptoServiceProvider())
            {
                using (var transform = cryptoProvider.CreateEncryptor(key, iv))
                {
                    var dataAsBytes = Encoding.UTF8.GetBytes(data);
                    return Convert.ToBase64String(transform.TransformFinalBlock(dataAsBytes, 0, dataAsBytes.Length));
                }
            }
        }

        public string Decrypt(string data)
        {
            try
            {
                using (var cryptoProvider = new AesCryptoServiceProvider())
                {
                    using (var transform = cryptoProvider.CreateDecryptor(key, iv))
                    {
                        var dataAsBytes = Convert.FromBase64String(data);
                        return Encoding.UTF8.GetString(transform.TransformFinalBlock(dataAsBytes, 0,
                            dataAsBytes.Length));
                    }
                }
            }
            catch (FormatException)
            {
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
        const int KeySize = 64;

        private readonly byte[] key;

        public OctopusHmacProvider() : this(new RandomKeyGenerator())
        {
        }

        public OctopusHmacProvider(IKeyGenerator keyGenerator)
        {
            key = keyGenerator.GetBytes(KeySize);
            using (var algorithm = new HMACSHA256(key))
            {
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
            using (var algorithm = new HMACSHA256(key))
            {
                return algorithm.ComputeHash(data);
            }
        }
    }
}
