using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Security.Certificates;
using Octopus.Core.Configuration;
using Serilog;

namespace Octopus.Core.Features.MasterKey
{
    /// <summary>
    /// Checks a master key against the stored server certificate and switches the encryption used
    /// for a rotation or a lost key reset.
    /// </summary>
    public class MasterKeyService : IMasterKeyService
    {
        private readonly ChangeableMasterKeyEncryptionProvider masterKeyEncryptionProvider;
        private readonly IWritableMasterKeyConfiguration masterKeyConfiguration;
        private readonly ILogger logger;

        public MasterKeyService(
            ChangeableMasterKeyEncryptionProvider masterKeyEncryptionProvider,
            IWritableMasterKeyConfiguration masterKeyConfiguration,
            ILogger logger)
        {
            this.masterKeyEncryptionProvider = masterKeyEncryptionProvider;
            this.masterKeyConfiguration = masterKeyConfiguration;
            this.logger = logger;
        }

        /// Returns true if the value of the existing masterkey in the config file decrypts the certificate document in the database.
        public bool ExistingMasterKeyMatchesDatabase(ISqlServerManager sqlServerManager)
        {
            var masterKeyFromConfig = masterKeyConfiguration.MasterKey;
            return MasterKeyMatchesDatabase(sqlServerManager, masterKeyFromConfig);
        }

        /// Returns true if the masterKey passed in decrypts the certificate document in the database.
        public bool MasterKeyMatchesDatabase(ISqlServerManager sqlServerManager, byte[] masterKey)
        {
            // A key matches only when it decrypts the certificate and the thumbprint agrees; every
            // failure path in GetCertificate returns null.
            return GetCertificate(sqlServerManager, masterKey) != null;
        }

        /// Returns a new randomly generated master key, but does not set anything.
        /// You must set the master key, and rotate the certificate manually.
        public byte[] GenerateNewMasterKey()
        {
            return MasterKeyEncryption.GenerateKey();
        }

        public byte[] GetExistingMasterKey()
        {
            return masterKeyConfiguration.MasterKey;
        }

        /// <summary>
        /// Keys of any length are stored; a length other than 256 bits only logs a warning. For
        /// example, a 16 byte key is 128 bits and is still saved.
        /// </summary>
        public void SetMasterKey(byte[] newKey)
        {
            var sizeBits = newKey.Length * 8;
            if (sizeBits != 256)
                logger.Warning("The master key you have provided is {ProvidedKeySizeBits} bits long. We strongly recommend using a master key that is {RequiredKeySizeBits} bits long.",
                    sizeBits, 256);
            masterKeyConfiguration.SetMasterKey(newKey);
        }

        /// This will return the server certificate, decrypted using the provided master key.
        public X509Certificate2 GetCertificate(ISqlServerManager sqlServerManager, byte[] masterKey)
        {
            // The id comes from a constant, not from user input.
            var certificateDocumentJson = sqlServerManager.ExecuteScalar<string>(
                $"SELECT JSON FROM Configuration WHERE Id = '{CertificateConfiguration.GlobalId}'");

            // We authenticate by decrypting the PKCS12 certificate from the database using the Master Key
            {
                try
                {
                    if (certificateDocumentJson == null)
                        return null;
                    var decodedJson = JObject.Parse(certificateDocumentJson);
                    // Missing JSON properties yield null here, which the check below treats as no match.
                    var savedThumbprint = decodedJson["Thumbprint"]?.ToString();
                    var savedCertificateData = decodedJson["CertificateData"]?.ToString();

                    if (string.IsNullOrEmpty(savedThumbprint) || string.IsNullOrEmpty(savedCertificateData))
                    {
                        return null;
                    }

                    // A wrong key can still decrypt without error and yield garbage, so the checks
                    // that follow are what confirm the key.
                    var udpId = Encoding.UTF8.GetString(MasterKeyEncryption.ToPlaintext(masterKey, EncryptedBytes.FromBase64(savedCertificateData)));

                    if (!System.Buffers.Text.Base64.IsValid(udpId.AsSpan()))
                    {
                        // If the value isn't base64, it wasn't valid data, and we did actually just successfully decrypt some random long binary value!
                        return null;
                    }

                    var cert = CertificateEncoder.FromBase64String(udpId, logger);
                    // The thumbprint check rejects a certificate that decoded but is not the one
                    // stored in the document.
                    if (cert.Thumbprint != savedThumbprint)
                        return null;

                    return cert;
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// From here on every secret that is read is replaced by a constant, and every secret that
        /// is written uses the new key.
        /// </summary>
        public void UseLostMasterKeyEncryption(byte[] newKey)
        {
            masterKeyEncryptionProvider.ChangeMasterKeyEncryption(new LostMasterKeyMasterKeyEncryption(newKey));
        }

        public void UseRotateMasterKeyEncryption(byte[] newKey, byte[] oldKey)
        {
            masterKeyEncryptionProvider.ChangeMasterKeyEncryption(new RotateMasterKeyMasterKeyEncryption(newKey, oldKey));
        }
    }
}
