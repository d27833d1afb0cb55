/*
 * Looks up a certificate by thumbprint in an X509 store. Unless invalid dates are allowed, it
 * rejects the certificate when the injected clock's current time lies outside its validity window.
 * The two failure cases raise the exception types defined alongside.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Octopus.Core.Extensions;
using Octopus.Shared;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Certificates
{
    class CertificateFinder : ICertificateFinder
    {
        readonly IClock clock;
        readonly ILogger logger;

        public CertificateFinder(IClock clock, ILogger logger)
        {
            this.clock = clock;
            this.logger = logger;
        }

        public X509Certificate2 LoadCertificateByThumbprint(string thumbprint, string storeName, StoreLocation storeLocation, CertificateValidation validationOption)
        {
            using (var store = new X509Store(storeName, storeLocation))
            {
                // Read-only access is enough for a lookup, and the using block closes the store
                // before the certificate is returned.
                store.Open(OpenFlags.ReadOnly);

                // validOnly is false, so expired or untrusted certificates are still found and the
                // date decision is left to the code below; the first match is taken.
                var cert = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).FirstOrDefault();
                if (cert == null)
                {
                    throw new CertificateNotFoundException($"The certificate specified by the thumbprint {thumbprint} was not found in the {storeLocation}\\{storeName} store.");
                }

                // With AllowInvalidDate the certificate is returned without its dates being
                // checked.
                if (validationOption == CertificateValidation.AllowInvalidDate)
                {
                    logger.Warning("The certificate for {CertificateThumbprint} has expired.", thumbprint);
                    return cert;
                }

                // X509Certificate2 reports NotBefore and NotAfter in local time, so the clock's
                // local time is what gets compared against them.
                if (!(clock.GetLocalTime().DateTime).IsInRange(cert.NotBefore, cert.NotAfter))
                {
                    throw new CertificateExpiredException($"The certificate with the thumbprint {thumbprint} " +
                                                          $"is only valid between {cert.NotBefore} and {cert.NotAfter}.");
                }

                return cert;
            }
        }
    }

    public class CertificateNotFoundException : ControlledFailureException
    {
        public CertificateNotFoundException(string message) : base(message)
        {

        }
    }

    public class CertificateExpiredException : ControlledFailureException
    {
        public CertificateExpiredException(string message) : base(message)
        {

        }
    }
}
