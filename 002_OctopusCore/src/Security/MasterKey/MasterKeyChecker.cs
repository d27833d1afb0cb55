/*
 * Tests whether a base64 master key can decrypt the certificate held in a certificate
 * configuration JSON, and whether that certificate's thumbprint matches the stored one. Missing
 * fields, the caught decryption and decoding exceptions, and a thumbprint mismatch all yield false
 * instead of throwing.
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Security.Certificates;
using Serilog;

namespace Octopus.Core.Security.MasterKey
{
    public class MasterKeyChecker : IMasterKeyChecker
    {
        public bool CanDecryptCertificateConfigurationWithMasterKey(string certificateConfigurationJson, string masterKey, ILogger logger)
        {
            var json = JObject.Parse(certificateConfigurationJson);

            // A missing property casts to null, which the emptiness check below rejects.
            var encryptedCertificateData = (string) json["CertificateData"];
            var thumbprint = (string) json["Thumbprint"];

            if (string.IsNullOrEmpty(encryptedCertificateData) || string.IsNullOrEmpty(thumbprint))
            {
                return false;
            }

            string certificateData;
            try
            {
                // Base64-decodes both the key and the ciphertext, decrypts, then reads the
                // plaintext as UTF-8 text, which is itself base64 certificate data decoded below.
                certificateData = Encoding.UTF8.GetString(MasterKeyEncryption.ToPlaintext(Convert.FromBase64String(masterKey), EncryptedBytes.FromBase64(encryptedCertificateData)));
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return false;
            }
            catch (ArgumentNullException)
            {
                return false;
            }
            catch (FormatException)
            {
                return false;
            }

            try
            {
                return thumbprint == CertificateEncoder.FromBase64String(certificateData, logger).Thumbprint;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
