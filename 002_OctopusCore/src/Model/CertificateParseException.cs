/*
 * Carries the name and id of a certificate that failed to parse, built either from a given message
 * or by wrapping the parser's exception. The wrapping constructor builds a message of the form
 * "Unable to parse certificate 'name' (id: id): detail", and GetMessage picks the detail according
 * to the exception's kind.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.OpenSsl;

namespace Octopus.Core.Model
{
    public class CertificateParseException : Exception
    {
        public string CertificateName { get; set; }
        public string CertificateId { get; set; }

        public CertificateParseException(string message, string certificateName, string certificateId)
            : base(message)
        {
            CertificateName = certificateName;
            CertificateId = certificateId;
        }

        public CertificateParseException(Exception certParseException, string certificateName, string certificateId)
            : base($"Unable to parse certificate '{certificateName}' (id: {certificateId}): {GetMessage(certParseException)}", certParseException)
        {
            CertificateName = certificateName;
            CertificateId = certificateId;
        }

        private static string GetMessage(Exception certParseException)
        {
            // The PEM branch reads the first two non-empty lines and uses the
            // whole message when it has fewer than two.
            var split = certParseException.Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // An Asn1Exception with an inner exception gives both messages joined by a space, and
            // so does any exception whose inner one is a CryptographicException; a single-line
            // PemException falls through to the last arm.
            return certParseException switch
            {
                PemException _ when split.Length >= 2 => split[0] + split[1],
                Asn1Exception ex => ex.InnerException != null ? ex.Message + " " + ex.InnerException.Message : ex.Message,
                _ when certParseException.InnerException is CryptographicException => certParseException.Message + " " + certParseException.InnerException.Message,
                _ => certParseException.Message
            };
        }
    }
}
