/*
 * Handles a request to generate a self-signed certificate. It validates the subject and tenant
 * settings and has CertificateBuilder produce the certificate bytes for the requested curve. It
 * then wraps those bytes as a base64 Certificate in the current space, stores it and publishes a
 * creation event. Unlike the plain create handler, it does not promote an Untenanted mode and does
 * not look tenant ids up; they are stored as supplied.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Certificates.Mapping;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Certificates.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using System;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.Certificates.MessageContracts;

namespace Octopus.Core.Features.Certificates
{
    class CreateSelfSignedCertificateCommandHandler : IHandleCommand<CreateSelfSignedCertificateCommand, CreateSelfSignedCertificateResponse>
    {
        private readonly IDocumentStore<Certificate, string> certificateStore;
        /// <summary>
        /// Constructed by the handler itself rather than injected, so it lives as long as this
        /// handler instance.
        /// </summary>
        private readonly CertificateBuilder certificateBuilder;
        /// <summary>
        /// Lazy, so the space partition is only resolved when Value is read during Handle.
        /// </summary>
        private readonly Lazy<ISpacePartition> spacePartition;
        private readonly ICreateCertificateResourceFromCertificate certificateResourceCreator;
        readonly ICanonicalTagNameMapper tagNameMapper;
        readonly IDomainEventBroker domainEventBroker;

        public CreateSelfSignedCertificateCommandHandler(
            IDocumentStore<Certificate, string> certificateStore,
            Lazy<ISpacePartition> spacePartition,
            ICreateCertificateResourceFromCertificate certificateResourceCreator,
            ICanonicalTagNameMapper tagNameMapper,
            IDomainEventBroker domainEventBroker)
        {
            this.certificateStore = certificateStore;
            this.certificateBuilder = new CertificateBuilder();
            this.spacePartition = spacePartition;
            this.certificateResourceCreator = certificateResourceCreator;
            this.tagNameMapper = tagNameMapper;
            this.domainEventBroker = domainEventBroker;
        }

        public async Task<CreateSelfSignedCertificateResponse> Handle(CreateSelfSignedCertificateCommand command, CancellationToken cancellationToken)
        {
            var resource = command;
            // At least one of common name and organization must be non-blank; for example, a blank
            // common name with an organization set passes.
            if (string.IsNullOrWhiteSpace(resource.SubjectCommonName) && string.IsNullOrWhiteSpace(resource.SubjectOrganization))
            {
                throw new DomainException("Please supply either the common name or organization.");
            }

            // A Tenanted request must carry tenant ids or tags, and no promotion from Untenanted
            // happens here.
            if (resource.TenantedDeploymentParticipation == TenantedDeploymentMode.Tenanted &&
                !resource.TenantIds.Any() && !resource.TenantTags.Any())
            {
                throw new DomainException(
                    "You must associate this item with tenants to use Tenanted deployment mode. You can associate it with certain tenants directly, or use tenant tags to associate it indirectly with any matching tenants.");
            }

            // The certificate is generated before any id is allocated, so a builder failure never
            // reaches the store.
            byte[] certificateContent = this.certificateBuilder.CreateCert(resource, command.SelfSignedCertificateCurve);

            var id = await certificateStore.AllocateId(cancellationToken);
            // The space id comes from the lazily resolved partition rather than the command. The
            // raw bytes are base64-encoded to match the form stored by the plain create handler.
            var certificate = new Certificate(
                spacePartition.Value.GetSpaceId<Certificate>(),
                id.ToCertificateId(),
                resource.Name,
                Convert.ToBase64String(certificateContent).ToSensitiveString(),
                resource.Password.NewValue?.ToSensitiveString());

            certificate.ChangeTenantedDeploymentParticipation(resource.TenantedDeploymentParticipation);
            certificate.ChangeTenantIds(resource.TenantIds);
            certificate.ChangeTenantTags(resource.TenantTags.Select(tagNameMapper.GetTagIdFromCanonicalTagName));
            // Saved with full permissions, and the event is published only after the save has
            // completed.
            await certificateStore.AsUserWithAllPermissions().Add(certificate, cancellationToken);

            await domainEventBroker.Publish(new CertificateCreatedDomainEvent(certificate), cancellationToken);
            return new CreateSelfSignedCertificateResponse(certificateResourceCreator.Create(certificate));
        }
    }
}
