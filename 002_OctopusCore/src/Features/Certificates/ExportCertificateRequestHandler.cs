/*
 * Answers a certificate export request with a file name and the exported bytes. It loads the
 * certificate and decides whether the export would carry a private key. If it would, the caller
 * must not be a guest and must pass the private-key view check, and an audit event is stored
 * before any bytes are built. A certificate with invalid metadata and no requested format takes a
 * separate path that returns the stored bytes as they are, under the same check and audit.
 * Otherwise the bytes come from PEM text, another format built by CertificateExporter, or the
 * stored base64 data decoded.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Certificates;
using Octopus.Core.Features.Certificates.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Certificates;

public class ExportCertificateRequestHandler : IHandleRequest<ExportCertificateRequest, ExportCertificateResponse>
{
    readonly IReadOnlyDocumentStore<Certificate, string> certificateDocumentStore;
    readonly IEventStore eventStore;
    readonly IOctopusPrincipalInternal octopusPrincipal;
    readonly Lazy<ISpacePartition> spacePartition;
    readonly IOctopusQueryExecutor queryExecutor;

    public ExportCertificateRequestHandler(
        IReadOnlyDocumentStore<Certificate, string> certificateDocumentStore,
        IEventStore eventStore,
        IOctopusPrincipalInternal octopusPrincipal,
        Lazy<ISpacePartition> spacePartition,
        IOctopusQueryExecutor queryExecutor)
    {
        this.certificateDocumentStore = certificateDocumentStore;
        this.eventStore = eventStore;
        this.octopusPrincipal = octopusPrincipal;
        this.spacePartition = spacePartition;
        this.queryExecutor = queryExecutor;
    }

    public async Task<ExportCertificateResponse> Handle(ExportCertificateRequest request, CancellationToken cancellationToken)
    {
        var certificateId = request.Id;
        var exportFormat = request.Format;
        var exportPassword = request.Password;
        // A missing flag counts as false, so a PEM export without it carries only certificates and
        // skips the authorization block below.
        var includePrivateKey = request.IncludePrivateKey ?? false;
        var pemOptions = request.PemOptions.GetValueOrDefault();

        var certificate = await certificateDocumentStore.GetAsync(certificateId.Value, cancellationToken);

        // Only the raw path needs no format; an invalid certificate with an explicit format falls
        // through to the general path below.
        if (certificate.CertificateMetadata.Type == CertificateMetadataType.Invalid && exportFormat is null)
            // No format was provided so we want to perform a raw export of the .pfx file contained within the Certificate
            return await ExportInvalidCertificateFile(queryExecutor, certificate, cancellationToken);

        // If the certificate has a private key, there are three cases that go through the checks:
        // no format (raw stored bytes), PKCS#12, or PEM with the private-key flag set. PEM without
        // the flag, and any other format, skip the checks.
        if (certificate.GetValidMetadata().HasPrivateKey && (exportFormat is null || exportFormat == CertificateFormat.Pkcs12 || (exportFormat == CertificateFormat.Pem && includePrivateKey)))
        {
            // Guests are turned away before the permission check, so they get this message rather
            // than the permission failure.
            if (octopusPrincipal.IsGuestUser())
                throw new UserDoesNotHaveAccessException("Sorry, but you are signed in as an anonymous guest account.");

            VerifyAuthorizationToExportPrivateKey(certificate);

            // The audit event is stored before the bytes are built, so a later failure in the
            // exporter still leaves the event recorded.
            await AuditPrivateKeyExport(certificate, cancellationToken);
        }

        // PEM goes through ExportPem. Any other explicit format goes through CertificateExporter
        // with the request password. No format returns the stored base64 data decoded to bytes.
        var certificateData = exportFormat != null
            ? exportFormat == CertificateFormat.Pem
                ? ExportPem(certificate, pemOptions, includePrivateKey)
                : CertificateExporter.Export(certificate, exportFormat.Value, exportPassword)
            : Convert.FromBase64String(certificate.CertificateData.Value);

        // The extension follows the requested format, or the stored data format when none was
        // given; for example, a certificate named "web" exported with no format gets "web" plus
        // the extension of its stored format.
        var actualFormat = exportFormat ?? certificate.GetValidMetadata().CertificateDataFormat;
        return new ExportCertificateResponse(certificate.Name + CertificateFormatExtensionMethods.FileExtension(actualFormat), certificateData);
    }

    /// <summary>
    /// Runs the check and the audit without looking at HasPrivateKey, because the key may still be
    /// in the unparsed file. The returned name has no extension, unlike the one built in Handle.
    /// </summary>
    async Task<ExportCertificateResponse> ExportInvalidCertificateFile(IOctopusQueryExecutor queryExecutor, Certificate certificate, CancellationToken cancellationToken)
    {
        // We want to perform a raw export of the .pfx file contained within the Certificate
        try
        {
            // Although the pfx file could also be exported without authorizing here, we can attempt to extract the private key from the file so we must verify authorization for this.
            VerifyAuthorizationToExportPrivateKey(certificate);
        }
        catch (UserDoesNotHaveAccessException)
        {
            // Perform re-try with better reason for the lack of permission in this context.
            throw new UserDoesNotHaveAccessException("Exporting certificates that cannot be parsed requires the appropriate CertificateExportPrivateKey permission in case the private key can be extracted from the file.");
        }

        // Reached only after the permission check passes; a denial leaves the method through the
        // rethrown exception before any audit.
        await AuditPrivateKeyExport(certificate, cancellationToken);
        var certificateData = Convert.FromBase64String(certificate.CertificateData.Value);

        return new ExportCertificateResponse(certificate.Name, certificateData);
    }

    static byte[] ExportPem(Certificate certificate, CertificateExportPemOptions pemOptions, bool includePrivateKey)
    {
        // Options for which certificates to include
        var includePrimary = pemOptions == CertificateExportPemOptions.PrimaryOnly || pemOptions == CertificateExportPemOptions.PrimaryAndChain;
        // PrimaryOnly gives the primary certificate only, PrimaryAndChain gives both, ChainOnly
        // gives the chain only, and any other value leaves both flags false.
        var includeChain = pemOptions == CertificateExportPemOptions.PrimaryAndChain || pemOptions == CertificateExportPemOptions.ChainOnly;

        var exportedPem = CertificateExporter.ExportPem(certificate, includePrimary, includePrivateKey, includeChain);
        // PEM output is text, so it is encoded as ASCII to form the file bytes.
        return Encoding.ASCII.GetBytes(exportedPem);
    }

    /// <summary>
    /// Wraps the certificate in CertificatePrivateKey so that the check is made against the private
    /// key rather than the certificate itself. A denial raises UserDoesNotHaveAccessException,
    /// which ExportInvalidCertificateFile catches to replace the message.
    /// </summary>
    void VerifyAuthorizationToExportPrivateKey(Certificate certificate)
    {
        queryExecutor.GetAccessChecker<CertificatePrivateKey>()
                     .AssertCanView(new CertificatePrivateKey(certificate));
    }

    /// <summary>
    /// Records the export as an event in the current space, with a reference to the certificate's
    /// name and Id, attached to the certificate model.
    /// </summary>
    async Task AuditPrivateKeyExport(Certificate certificate, CancellationToken cancellationToken)
    {
        await eventStore.StoreAsync(
            Event.Build(EventCategory.CertificatePrivateKeyExported, spacePartition.Value.GetSpaceId())
                 .Append("Private-key for certificate ").AppendReference(certificate.Name, certificate.Id).Append(" was exported")
                 .ForModel(certificate), cancellationToken);
    }
}
