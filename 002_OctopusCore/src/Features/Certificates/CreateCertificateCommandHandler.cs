/*
 * Handles a create-certificate command in these steps. It normalises the tenant settings and turns
 * the supplied certificate data into a base64 form for storage. It then builds a Certificate with
 * its environments, tenants and tag ids resolved, saves it and publishes a creation event. Handle
 * runs these steps in order, and EnsureTenantsAreSetIfRequired may rewrite the command's
 * participation mode before CreateCertificate reads it. Certificate data is accepted either as
 * base64 or as text whose UTF-8 bytes the certificate parser recognises; anything else is rejected
 * with a DomainException.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Certificates;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Certificates.Mapping;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Certificates.Events;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Features.Tags;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.Certificates.MessageContracts;

namespace Octopus.Core.Features.Certificates
{
    public class CreateCertificateCommandHandler : IHandleCommand<CreateCertificateCommand, CreateCertificateResponse>
    {
        readonly ICreateCertificateResourceFromCertificate certificateResourceCreator;
        readonly IDocumentStore<Certificate, string> certificateDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        readonly IDomainEventBroker domainEventBroker;

        public CreateCertificateCommandHandler(
            ICreateCertificateResourceFromCertificate certificateResourceCreator,
            IDocumentStore<Certificate, string> certificateDocumentStore,
            IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore,
            IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
            ICanonicalTagNameMapper canonicalTagNameMapper,
            IDomainEventBroker domainEventBroker)
        {
            this.certificateResourceCreator = certificateResourceCreator;
            this.certificateDocumentStore = certificateDocumentStore;
            this.environmentDocumentStore = environmentDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.domainEventBroker = domainEventBroker;
        }

        /// <summary>
        /// Validation runs first, so a bad tenant setup fails before any id is allocated. The
        /// document is stored before the event is published, and the response resource is built
        /// from that stored certificate.
        /// </summary>
        public async Task<CreateCertificateResponse> Handle(CreateCertificateCommand command, CancellationToken cancellationToken)
        {
            EnsureTenantsAreSetIfRequired(command);

            var certificate = await CreateCertificate(command, cancellationToken);

            await certificateDocumentStore.Add(certificate, cancellationToken);

            await domainEventBroker.Publish(new CertificateCreatedDomainEvent(certificate), cancellationToken);

            return new CreateCertificateResponse(certificateResourceCreator.Create(certificate));
        }

        /// <summary>
        /// Mutates the command. An Untenanted request that still lists tenant ids or tags is
        /// promoted to Tenanted, and a Tenanted request with neither is rejected. A null mode
        /// passes both checks untouched and is resolved later in CreateCertificate.
        /// </summary>
        void EnsureTenantsAreSetIfRequired(CreateCertificateCommand command)
        {
            if (command.TenantedDeploymentParticipation == TenantedDeploymentMode.Untenanted &&
                (command.TenantIds.Any() || command.TenantTags.Any()))
            {
                command.TenantedDeploymentParticipation = TenantedDeploymentMode.Tenanted;
            }

            if (command.TenantedDeploymentParticipation == TenantedDeploymentMode.Tenanted &&
                !command.TenantIds.Any() && !command.TenantTags.Any())
            {
                throw new DomainException(
                    "You must associate this item with tenants to use Tenanted deployment mode. You can associate it with certain tenants directly, or use tenant tags to associate it indirectly with any matching tenants.");
            }
        }

        /// <summary>
        /// Returns the data in base64 form. Input that already decodes from base64 into a parseable
        /// certificate is kept as it is. Otherwise the string's UTF-8 bytes are tried directly and,
        /// if they parse, are base64-encoded, so both paths store the same representation.
        /// </summary>
        SensitiveString GetCertificateData(CreateCertificateCommand command)
        {
            if (CanParseCertificateAsBase64(command.CertificateData.NewValue))
            {
                return command.CertificateData.NewValue.ToSensitiveString();
            }

            var bnyteArrayFromString = Encoding.UTF8.GetBytes(command.CertificateData.NewValue);

            if (CanParseCertificate(bnyteArrayFromString))
            {
                return Convert.ToBase64String(bnyteArrayFromString).ToSensitiveString();
            }

            throw new DomainException("Unable to parse certificate. Please check the certificate data and try again.");
        }

        /// <summary>
        /// Any failure yields false, including malformed base64 that Convert.FromBase64String
        /// rejects, so the caller can fall back to the raw-text path.
        /// </summary>
        bool CanParseCertificateAsBase64(string base64String)
        {
            try
            {
                var rawCert = Convert.FromBase64String(base64String);
                return CanParseCertificate(rawCert);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Parsing counts as successful only when DetermineFormat does not throw; the detected
        /// format itself is discarded.
        /// </summary>
        bool CanParseCertificate(byte[] rawCert)
        {
            try
            {
                _ = CertificateParser.DetermineFormat(rawCert);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Builds the certificate without saving it, and Handle stores it afterwards. The id is
        /// allocated first, so an unparseable certificate is rejected after AllocateId has already
        /// run.
        /// </summary>
        async Task<Certificate> CreateCertificate(CreateCertificateCommand command, CancellationToken cancellationToken)
        {
            var id = await certificateDocumentStore.AllocateId(cancellationToken);

            var certData = GetCertificateData(command);
            // The password is optional: the ?. leaves it null when the command carries no
            // password.
            var password = command.Password?.NewValue.NullIfNullOrEmpty().ToSensitiveString();
            var certificate = new Certificate(
                command.SpaceId,
                id.ToCertificateId(),
                command.Name,
                certData,
                password);

            certificate.ChangeNotes(command.Notes);

            var environments = await environmentDocumentStore
                .AsUserWithAllPermissions()
                .GetManyAsync(
                    command.EnvironmentIds
                        .Select(envId => envId.Value)
                        .ToArray(),
                    cancellationToken);


            // Environment ids are taken from the documents the store returned, not copied from the
            // command.
            certificate.ChangeEnvironmentIds(environments.Select(x => x.Id.ToDeploymentEnvironmentId()));

            // When the command left the mode null, it is inferred: any tenant id or tag means
            // Tenanted, otherwise Untenanted.
            certificate.TenantedDeploymentParticipation = command.TenantedDeploymentParticipation ?? (command.TenantIds.Any() || command.TenantTags.Any()
                ? TenantedDeploymentMode.Tenanted
                : TenantedDeploymentMode.Untenanted);

            var tenants = await tenantDocumentStore
                .AsUserWithAllPermissions()
                .GetManyAsync(
                    command.TenantIds.Select(t => t.Value)
                        .ToArray(),
                    cancellationToken);

            // As with environments, tenant ids come from the loaded tenant documents.
            certificate.ChangeTenantIds(tenants.Select(x => x.Id.ToTenantId()));

            // Tags arrive as canonical names and are stored as tag ids through the mapper.
            certificate.TenantTags.AddRange(command.TenantTags.Select(canonicalTagNameMapper.GetTagIdFromCanonicalTagName));

            return certificate;
        }
    }
}
