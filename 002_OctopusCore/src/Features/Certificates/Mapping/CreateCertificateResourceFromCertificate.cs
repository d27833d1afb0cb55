/*
 * Builds the API resource for a stored certificate. Create copies identity, scoping and
 * last-modified fields, turning environment and tenant id lists into typed reference collections.
 * EnrichResource then resolves tenant tags to canonical names, marks the sensitive values, reads
 * certificate details from the parsed metadata and adds space-scoped links. A failure while
 * reading metadata does not fail the mapping; the data format is set to Unknown instead.
 */
using System;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Certificates;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Routes;
using Octopus.Core.Routes.Api;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Certificates.Mapping
{
    class CreateCertificateResourceFromCertificate : ICreateCertificateResourceFromCertificate
    {
        /// <summary>
        /// Turns stored tenant tag ids into canonical tag names for the resource.
        /// </summary>
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public CreateCertificateResourceFromCertificate(ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        public CertificateResource Create(Model.Certificate source)
        {
            var metadata = source.GetMetadata();
            var resource = new CertificateResource
            {
                Id = source.Id,
                Archived = source.Archived,
                EnvironmentIds = source.EnvironmentIds.ToReferenceCollection<DeploymentEnvironmentId>(),
                Name = source.Name,
                Notes = source.Notes,
                ReplacedBy = source.ReplacedBy,
                SpaceId = source.SpaceId,
                TenantedDeploymentParticipation = source.TenantedDeploymentParticipation,
                TenantIds = source.TenantIds.ToReferenceCollection<TenantId>(),
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn
            };

            EnrichResource(source, resource);
            return resource;
        }

        void EnrichResource(Model.Certificate source, CertificateResource target)
        {
            // Tag ids whose canonical name comes back null are removed by WhereNotNull, so the
            // resulting list can be shorter than the source's.
            target.TenantTags.ReplaceAll(source.TenantTags.Select(t => canonicalTagNameMapper.GetCanonicalTagNameFromTagId(t)).WhereNotNull());
            // Only a HasValue flag is set here; no certificate bytes are copied into the resource.
            target.CertificateData = new SensitiveValue { HasValue = true };

            // Password is set only when the stored value is non-empty; otherwise the resource's
            // Password is left as constructed. A whitespace-only value such as three spaces passes
            // this check but then gives HasValue false.
            if (!string.IsNullOrEmpty(source.Password?.Value))
            {
                target.Password = new SensitiveValue { HasValue = source.Password != null && !string.IsNullOrWhiteSpace(source.Password.Value) };
            }

            try
            {
                // Most details come from the metadata's RootCertificate. CertificateChain maps
                // each chain entry to a smaller X509Certificate record without common names,
                // organisations, the self-signed flag or alternative names.
                var metadata = source.GetValidMetadata();
                target.CertificateDataFormat = metadata.CertificateDataFormat;
                target.HasPrivateKey = metadata.HasPrivateKey;
                target.IsExpired = metadata.RootCertificate.IsExpired;
                target.Thumbprint = metadata.RootCertificate.Thumbprint;
                target.NotAfter = metadata.RootCertificate.NotAfter;
                target.NotBefore = metadata.RootCertificate.NotBefore;
                target.SubjectDistinguishedName = metadata.RootCertificate.SubjectName.ToString();
                target.SubjectCommonName = metadata.RootCertificate.SubjectName.CommonName;
                target.SubjectOrganization = metadata.RootCertificate.SubjectName.Organization;
                target.IssuerDistinguishedName = metadata.RootCertificate.IssuerName.ToString();
                target.IssuerCommonName = metadata.RootCertificate.IssuerName.CommonName;
                target.IssuerOrganization = metadata.RootCertificate.IssuerName.Organization;
                target.SelfSigned = metadata.RootCertificate.SelfSigned;
                target.Version = metadata.RootCertificate.Version;
                target.SerialNumber = metadata.RootCertificate.SerialNumber;
                target.SignatureAlgorithmName = metadata.RootCertificate.SignatureAlgorithmName;
                // ToList copies the alternative names into a new list on the resource.
                target.SubjectAlternativeNames = metadata.RootCertificate.SubjectAlternativeNames.ToList();
                target.CertificateChain = metadata.CertificateChain.Select(x => new CertificateResource.X509Certificate
                {
                    Thumbprint = x.Thumbprint,
                    NotAfter = x.NotAfter,
                    NotBefore = x.NotBefore,
                    SubjectDistinguishedName = x.SubjectName.ToString(),
                    IssuerDistinguishedName = x.IssuerName.ToString(),
                    Version = x.Version,
                    SerialNumber = x.SerialNumber,
                    SignatureAlgorithmName = x.SignatureAlgorithmName
                }).ToList();
            }
            catch (Exception)
            {
                // Any exception from the block above ends up here. The format becomes Unknown;
                // fields assigned before the failing line keep their values, and later ones are
                // never assigned.
                target.CertificateDataFormat = CertificateFormat.Unknown;
            }

            // Links are scoped to the certificate's own space, and every link takes the
            // certificate id.
            var certificateRoutes = Route.Api.ForSpace(source.SpaceId).Certificates;
            target.Links = LinkCollection
                .Self(UrlTemplate.Resolve(certificateRoutes.Get, new { id = source.Id }))
                .Add("Export", UrlTemplate.ResolvePartial(certificateRoutes.Export, new { id = source.Id }))
                .Add("Archive", UrlTemplate.Resolve(certificateRoutes.Archive, new { id = source.Id }))
                .Add("Unarchive", UrlTemplate.Resolve(certificateRoutes.Unarchive, new { id = source.Id }))
                .Add("Usages", UrlTemplate.Resolve(certificateRoutes.Usages, new { id = source.Id }))
                .Add("Replace", UrlTemplate.Resolve(certificateRoutes.Replace, new { id = source.Id }));
        }
    }
}
