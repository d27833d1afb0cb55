/*
 * Protects strings reversibly through a chain of small two-way stages. A string is prefixed with a
 * fixed marker, encoded as UTF-8, and wrapped as CMS content. It is then enveloped with a fixed
 * content-encryption algorithm, encrypted for the given certificate as recipient, encoded to bytes
 * and finally Base64-encoded. Decrypt runs the same stages backwards, so each stage's Decrypt must
 * exactly undo its Encrypt and the two chains must stay in mirrored order.
 */
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CalvaDor.Legacy.Crypto
{
    public static class Pkcs
    {
        public static string Encrypt(X509Certificate2 certificate, string value)
        {
            return new Base64er().Encrypt(
                new Coder().Encrypt(
                    new Crypter(certificate).Encrypt(
                        new Enveloper().Encrypt(
                            new Contenter().Encrypt(
                                new UTF8er().Encrypt(
                                    new Salter().Encrypt(value)))))));
        }

        public static string Decrypt(X509Certificate2 certificate, string value)
        {
            return new Salter().Decrypt(
                new UTF8er().Decrypt(
                    new Contenter().Decrypt(
                        new Enveloper().Decrypt(
                            new Crypter(certificate).Decrypt(
                                new Coder().Decrypt(
                                    new Base64er().Decrypt(value)))))));
        }

        /// <summary>
        /// Each stage turns T1 into T2 on Encrypt and back on Decrypt, which lets the stages nest
        /// with matching types.
        /// </summary>
        interface ICryptoPipeline<T1, T2>
        {
            T2 Encrypt(T1 value);
            T1 Decrypt(T2 value);
        }

        class Salter : ICryptoPipeline<string, string>
        {
            /// <summary>
            /// Marker prepended before encryption; the trailing NUL character is part of it.
            /// </summary>
            const string Salt = "{B57A4A35-CA8A-4ACA-A7C3-26E56AB1C6D4}\0";

            public string Encrypt(string value)
            {
                return Salt + value;
            }

            public string Decrypt(string value)
            {
                // A value lacking the marker is returned whole instead of causing an error.
                if (!value.StartsWith(Salt)) return value;
                return value.Substring(Salt.Length);
            }
        }

        class UTF8er : ICryptoPipeline<string, byte[]>
        {
            static readonly Encoding Encoding = Encoding.UTF8;

            public byte[] Encrypt(string value)
            {
                return Encoding.GetBytes(value);
            }

            public string Decrypt(byte[] value)
            {
                return Encoding.GetString(value);
            }
        }

        class Contenter : ICryptoPipeline<byte[], ContentInfo>
        {
            public ContentInfo Encrypt(byte[] value)
            {
                return new ContentInfo(value);
            }

            public byte[] Decrypt(ContentInfo value)
            {
                return value.Content;
            }
        }

        class Enveloper : ICryptoPipeline<ContentInfo, EnvelopedCms>
        {
            /// <summary>
            /// Every value encrypted here uses the content-encryption algorithm named by this fixed
            /// OID.
            /// </summary>
            static readonly AlgorithmIdentifier Rijndael = new AlgorithmIdentifier(new System.Security.Cryptography.Oid("2.16.840.1.101.3.4.1.2"));

            public EnvelopedCms Encrypt(ContentInfo value)
            {
                return new EnvelopedCms(value, Rijndael);
            }

            public ContentInfo Decrypt(EnvelopedCms value)
            {
                return value.ContentInfo;
            }
        }

        class Crypter : ICryptoPipeline<EnvelopedCms, EnvelopedCms>
        {
            readonly X509Certificate2 certificate;

            public Crypter(X509Certificate2 certificate)
            {
                this.certificate = certificate;
            }

            public EnvelopedCms Encrypt(EnvelopedCms value)
            {
                // Encrypt mutates and returns the same EnvelopedCms, so the envelope created by
                // the previous stage now holds ciphertext.
                value.Encrypt(new CmsRecipient(certificate));
                return value;
            }

            public EnvelopedCms Decrypt(EnvelopedCms value)
            {
                // The certificate is passed as the extra store used to find the recipient, and
                // decryption needs its private key.
                value.Decrypt(new X509Certificate2Collection(certificate));
                return value;
            }
        }

        class Coder : ICryptoPipeline<EnvelopedCms, byte[]>
        {
            public byte[] Encrypt(EnvelopedCms value)
            {
                return value.Encode();
            }

            public EnvelopedCms Decrypt(byte[] value)
            {
                // Decode fills a fresh envelope from the bytes and throws if they are not a valid
                // enveloped message.
                var cms = new EnvelopedCms();
                cms.Decode(value);
                return cms;
            }
        }

        class Base64er : ICryptoPipeline<byte[], string>
        {
            public string Encrypt(byte[] value)
            {
                return System.Convert.ToBase64String(value);
            }

            public byte[] Decrypt(string value)
            {
                return System.Convert.FromBase64String(value);
            }
        }
    }
}
