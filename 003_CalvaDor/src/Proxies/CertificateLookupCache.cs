/*
 * Loads the singleton certificate record from the document store inside a session the first time
 * Certificate is read, and returns that same X509 certificate to every later reader.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using log4net;
using Octopus.Core.Model.Security;
using Octopus.Core.Persistance;
using Raven.Client;

namespace CalvaDor.Proxies
{
    public class CertificateLookupCache
    {
        private readonly IUnitOfWorkFactory unitOfWorkFactory;
        private readonly ILog log;
        private readonly Lazy<X509Certificate2> cache;

        public CertificateLookupCache(IUnitOfWorkFactory unitOfWorkFactory, ILog log)
        {
            this.unitOfWorkFactory = unitOfWorkFactory;
            this.log = log;
            // Lazy defers the database read until first access, and its default thread-safe mode
            // runs LoadCertificate at most once even when readers arrive concurrently.
            cache = new Lazy<X509Certificate2>(LoadCertificate);
        }

        public X509Certificate2 Certificate => cache.Value;

        private X509Certificate2 LoadCertificate()
        {
            X509Certificate2 result = null;
            // The certificate is built inside the session callback and passed out through the
            // captured local.
            unitOfWorkFactory.InSession(session =>
            {
                var certificate = session.Load<Certificate>(Octopus.Core.Model.Security.Certificate.SingletonId);
                result = certificate.CreateX509Certificate();
            });
            return result;
        }
    }
}
