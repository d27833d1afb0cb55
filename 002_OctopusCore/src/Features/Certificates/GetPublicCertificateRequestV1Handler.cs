/*
 * Answers a request for a certificate's public part. It loads the stored certificate configuration
 * by the request's Id and converts it to an X509 certificate, passing the logger to that
 * conversion. It then exports the certificate on its own and returns those bytes with the stored
 * name.
 */
using System.Security.Cryptography.X509Certificates;
using Octopus.Core.Features.Certificates.MessageContracts;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.Certificates;

public class GetPublicCertificateRequestV1Handler : IHandleRequest<GetPublicCertificateRequestV1, GetPublicCertificateResponseV1>
{
    readonly IReadOnlyDocumentStore<CertificateConfiguration, string> configuration;
    readonly ILogger logger;

    public GetPublicCertificateRequestV1Handler(
        IReadOnlyDocumentStore<CertificateConfiguration, string> configuration,
        ILogger logger)
    {
        this.configuration = configuration;
        this.logger = logger;
    }

    public async Task<GetPublicCertificateResponseV1> Handle(GetPublicCertificateRequestV1 request, CancellationToken cancellationToken)
    {
        var certificate = await configuration.GetAsync(request.Id, cancellationToken);
        // X509ContentType.Cert exports only the certificate itself, so any private key held in the
        // stored configuration is not included in the returned bytes.
        var publicCertificateData = certificate.AsX509Certificate(logger).Export(X509ContentType.Cert);
        return new GetPublicCertificateResponseV1(certificate.Name, publicCertificateData);

    }
}
