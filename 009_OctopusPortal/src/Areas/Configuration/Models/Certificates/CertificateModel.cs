/*
 * Flattens a stored certificate into display strings by parsing it as an X.509 certificate and
 * copying its subject, expiry and thumbprint.
 */
using Octopus.Core.Model.Security;

namespace Octopus.Portal.Areas.Configuration.Models.Certificates
{
    public class CertificateModel
    {
        public string Id { get; set; }
        public string SubjectName { get; set; }
        public string ExpirationDate { get; set; }
        public string Thumbprint { get; set; }

        public static CertificateModel CreateFrom(Certificate certificate)
        {
            // The stored Id is kept alongside the parsed fields so that views can refer back to
            // the certificate document.
            var x509 = certificate.CreateX509Certificate();

            return new CertificateModel
            {
                Id = certificate.Id,
                SubjectName = x509.SubjectName.Name,
                ExpirationDate = x509.GetExpirationDateString(),
                Thumbprint = x509.Thumbprint,
            };
        }
    }    
}
