/*
 * Serves a certificate download for an id, choosing the output format from the query string. It
 * parses the format, password and includePrivateKey, loads the certificate, and works out whether
 * the private key would leave the server. When it would, guests are refused, view permission on
 * the private key is asserted and an audit event is stored before any bytes are produced. With no
 * format the stored bytes go out as they are, Pem goes through ExportPem with its options, and
 * other formats go through CertificateExporter with the password. The transaction is committed
 * before the response is built, so the audit event persists with the export.
 */
using System;
using System.Text;
using Nancy;
using Nancy.Helpers;
using Nevermore;
using Octopus.Core.Certificates;
using Octopus.Core.Model;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.Certificates
{
    public class CertificateExportAction: CustomActionWithIdResponder<CertificateExportAction>
    {
        /// <summary>
        /// One file registration is shared by the normal export path and the unparsable-certificate
        /// path.
        /// </summary>
        static readonly FileRegistration certResponse = RegisterFileResponse("application/octet-stream");

        static readonly BadRequestRegistration invalidFormatOptionResponse =
            RegisterBadRequest("Invalid format option.");

        /// <summary>
        /// Returned only when a guest would receive private-key material.
        /// </summary>
        static readonly ForbiddenRegistration AnonymousGuestAccounForbiddenResponse =
            RegisterForbidden("Sorry, but you are signed in as an anonymous guest account.");

        private readonly IOctopusRelationalTransaction transaction;
        private readonly IEventStore eventStore;
        private readonly ISpacePartition spacePartition;

        public CertificateExportAction(IOctopusRelationalTransaction transaction, IEventStore eventStore, ISpacePartition spacePartition)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.spacePartition = spacePartition;
        }

        protected override Permission ActionLevelPermission => Permission.Public;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            var query = HttpUtility.ParseQueryString(Request.Url.Query);

            // A missing or blank format parses to null, meaning the stored file is returned as is;
            // a non-empty unrecognised value gives a 400.
            if (!TryParseFormat(query.Get("format"), out var certificateFormat)) return invalidFormatOptionResponse.Response();

            var password = query.Get("password");
            // Absent or unparsable values fall back to false; bool.TryParse ignores case, so
            // "True" is accepted.
            var includePrivateKey = GetOptionalBoolean(query.Get("includePrivateKey"), false);

            var certificate = transaction.LoadRequired<Certificate>(id);

            byte[] exportedBytes;
            CertificatedData certificateData;
            try
            {
                // The exception filter only catches when no format was requested; with an explicit
                // format, a certificate that cannot be read lets the exception propagate.
                certificateData = certificate.CertificateEmbeddedData();
            }
            catch (Exception) when (!certificateFormat.HasValue) // If we don't get a format, export anyway
            {
                return ExportInvalidCertificateFile(certificate);
            }

            // The key leaves the server when the data holds one and the raw file is returned,
            // Pkcs12 is requested, or Pem is requested with includePrivateKey; && binds tighter
            // than ||, so Pem without includePrivateKey and every other format skip these checks.
            if (certificateData.HasPrivateKey &&
                (!certificateFormat.HasValue
                || certificateFormat.Value == CertificateFormat.Pkcs12
                || certificateFormat.Value == CertificateFormat.Pem && includePrivateKey))
            {
                if (OctopusPrincipal.IsGuestUser()) return AnonymousGuestAccounForbiddenResponse.Response();

                // The permission check runs before the audit, so a refused caller leaves no export
                // event.
                VerifyAuthorizationToExportPrivateKey(certificate);
                AuditPrivateKeyExport(certificate);
            }

            if (!certificateFormat.HasValue)
            {
                // The detected format is kept so the file extension on the download matches the
                // stored data.
                certificateFormat = certificateData.CertificateDataFormat;
                exportedBytes = Convert.FromBase64String(certificate.CertificateData);
            }
            else
            {
                exportedBytes = certificateFormat.Value == CertificateFormat.Pem
                    ? ExportPem(certificate, GetPemOptions(query.Get("pemOptions")), includePrivateKey)
                    : CertificateExporter.Export(certificate, certificateFormat.Value, password);
            }

            // The commit persists the audit event stored above; it must come before the response
            // is returned.
            transaction.Commit();

            var response = new Response
            {
                Contents = s => s.Write(exportedBytes, 0, exportedBytes.Length),
                ContentType = "application/octet-stream"
            };

            // certificateFormat has a value on both branches above, so .Value is always set here.
            response.RequestFileToBeSavedAs(certificate.Name + certificateFormat.Value.FileExtension());

            return certResponse.Response(response);
        }

        /// <summary>
        /// Returns the stored bytes unchanged for a certificate whose data cannot be read,
        /// requiring private-key permission because it cannot tell whether a key is inside; the
        /// download name has no extension because the format is unknown.
        /// </summary>
        IResponseProvider ExportInvalidCertificateFile(Certificate certificate)
        {
            try
            {
                VerifyAuthorizationToExportPrivateKey(certificate);
            }
            catch (OctopusSecurityException)
            {
                // The security exception is rethrown with a message explaining why this permission
                // is needed for a file that cannot be parsed.
                throw new OctopusSecurityException("Exporting certificates that cannot be parsed requires the appropriate CertificateExportPrivateKey permission in case the private key can be extracted from the file.");
            }

            AuditPrivateKeyExport(certificate);
            transaction.Commit();

            var exportedBytes = Convert.FromBase64String(certificate.CertificateData);
            
            var response = new Response
            {
                Contents = s => s.Write(exportedBytes, 0, exportedBytes.Length),
                ContentType = "application/octet-stream"
            };

            response.RequestFileToBeSavedAs(certificate.Name);

            return certResponse.Response(response);
        }

        void VerifyAuthorizationToExportPrivateKey(Certificate certificate)
        {
            // Permission is checked against a CertificatePrivateKey wrapper, in the partition
            // resolved for it, rather than against the certificate itself.
            var certificatePrivateKey = new CertificatePrivateKey(certificate);
            var restrictor = new PermissionsQueryRestrictor(transaction.QueryContext.TypeRestrictionsResolver, transaction.QueryContext.Principal);
            var spacePartition = new ModelSpacePartitions(transaction.QueryContext.AllSpacePartitions).PartitionFor(certificatePrivateKey).Value;
            restrictor.AssertCanView(certificatePrivateKey, spacePartition, transaction);
        }

        static byte[] ExportPem(Certificate certificate, CertificateExportPemOptions pemOptions, bool includePrivateKey)
        {
            // Default gives root certificates without new lines, IncludeRootCertificates gives
            // both, IncludeNewLines gives new lines only, and any other value gives neither.
            var includeRootCertificates = pemOptions == CertificateExportPemOptions.Default ||
                                          pemOptions == CertificateExportPemOptions.IncludeRootCertificates;
            var includeNewLines = pemOptions == CertificateExportPemOptions.IncludeRootCertificates ||
                                  pemOptions == CertificateExportPemOptions.IncludeNewLines;


            var exportPem = CertificateExporter.ExportPem(certificate, includeRootCertificates, includePrivateKey, includeNewLines);
            // PEM output is plain text, so ASCII encoding yields the file bytes.
            return Encoding.ASCII.GetBytes(exportPem);
        }

        static bool TryParseFormat(string option, out CertificateFormat? format)
        {
            format = null;
            if (string.IsNullOrWhiteSpace(option)) return true;
            // Matching ignores case, so "pem" and "PEM" both parse.
            if (Enum.TryParse<CertificateFormat>(option, true, out var v))
            {
                format = v;
                return true;
            }
            return false;
        }

        private static CertificateExportPemOptions GetPemOptions(string value)
        {
            // A missing or unrecognised value falls back to Default.
            if (!Enum.TryParse<CertificateExportPemOptions>(value, true, out var options))
                return CertificateExportPemOptions.Default;
            return options;
        }

        void AuditPrivateKeyExport(Certificate certificate)
        {
            const EventCategory eventCategory = EventCategory.CertificatePrivateKeyExported;
            // The event is stored through the transaction's system runner and attached to the
            // certificate, so it is committed with the same transaction.
            eventStore.Store(transaction.AsSystemRunner(),
                Event.Build(eventCategory, spacePartition.GetSpaceId())
                    .Append("Private-key for certificate ")
                    .AppendReference(certificate.Name, certificate.Id)
                    .Append(" was exported")
                    .Build(), certificate);
        }

        private static bool GetOptionalBoolean(string value, bool defaultValue)
        {
            if (!bool.TryParse(value, out var b))
                return defaultValue;
            return b;
        }

    }
}
