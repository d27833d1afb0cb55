/*
 * Supplies two X509 certificates held in storage, one from the global certificate configuration
 * record and one from the gRPC certificate record, and keeps an in-memory copy of each until the
 * stored thumbprint changes. Each property read opens a store transaction and loads the record, so
 * storage decides which certificate is current and a changed certificate is picked up on the next
 * read. Dispose releases whichever cached copies exist.
 */
using System;
using Octopus.Core.Model.Configuration;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace CalvaDor.Communications;

public class CertificateLookupCache(IRawRelationalStore store, ILogger logger) : IDisposable
{
    System.Security.Cryptography.X509Certificates.X509Certificate2? cachedHalibutCertificate;
    System.Security.Cryptography.X509Certificates.X509Certificate2? cachedGrpcCertificate;

    public System.Security.Cryptography.X509Certificates.X509Certificate2 HalibutCertificate
    {
        get
        {
            using var transaction = store.BeginTransaction(nameof(CertificateLookupCache));
            var certificate = transaction.LoadRequired<CertificateConfiguration>(CertificateConfiguration.GlobalId);

            // The field is read once into a local so the thumbprint check and the returned value
            // refer to the same instance.
            var currentCertificate = cachedHalibutCertificate;
            if (currentCertificate is not null && currentCertificate.Thumbprint == certificate.Thumbprint)
            {
                return currentCertificate;
            }

            // On Windows the certificate is built by writing it to the key store; elsewhere it is
            // built directly from the record. Either result replaces the cached copy.
            if (OperatingSystem.IsWindows())
            {
                cachedHalibutCertificate = certificate.WriteX509CertificateToKeyStore(logger);
            }
            else
            {
                cachedHalibutCertificate = certificate.AsX509Certificate(logger);
            }

            return cachedHalibutCertificate;
        }
    }

    public System.Security.Cryptography.X509Certificates.X509Certificate2 GrpcCertificate
    {
        get
        {
            using var transaction = store.BeginTransaction(nameof(CertificateLookupCache));
            var certificate = transaction.LoadRequired<GrpcCertificateConfiguration>(GrpcCertificateConfiguration.SingletonId);

            var currentCertificate = cachedGrpcCertificate;
            if (currentCertificate is not null && currentCertificate.Thumbprint == certificate.Thumbprint)
            {
                return currentCertificate;
            }

            if (OperatingSystem.IsWindows())
            {
                cachedGrpcCertificate = certificate.WriteX509CertificateToKeyStore(logger);
            }
            else
            {
                cachedGrpcCertificate = certificate.AsX509Certificate(logger);
            }

            return cachedGrpcCertificate;
        }
    }

    public void Dispose()
    {
        cachedHalibutCertificate?.Dispose();
        cachedGrpcCertificate?.Dispose();
    }
}
