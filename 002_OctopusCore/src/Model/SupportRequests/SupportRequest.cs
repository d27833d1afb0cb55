/*
 * The support request aggregate, created through the Create factory, which records a support
 * request created event. Name is always set to the subject. The cc recipient and attached file
 * lists start empty unless lists are passed in. The EF configuration uses Id as the key, stores
 * DataVersion as a row version, and requires the name, subject, description, user name and user
 * email.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Infrastructure.Mediator.Blobs;
using Octopus.Core.Model.SupportRequests.Events;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.SupportRequests;

namespace Octopus.Core.Model.SupportRequests
{
    [Table(nameof(SupportRequest))]
    public class SupportRequest : Aggregate, IDocument<SupportRequestId>
    {
        /// <summary>
        /// Private, so callers go through Create, which raises the creation event. Both reference
        /// collections start empty here.
        /// </summary>
        private SupportRequest(
            SupportRequestId id,
            string subject,
            string description,
            string userName,
            string userEmail,
            bool includeSystemReport)
        {
            Id = id;
            Subject = subject;
            Description = description;
            // Name repeats the subject. Both are required columns in the EF configuration.
            Name = subject;
            UserName = userName;
            UserEmail = userEmail;
            IncludeSystemReport = includeSystemReport;
            CcRecipients = new ReferenceCollection();
            AttachedFiles = new ReferenceCollection();
        }

        public SupportRequestId Id { get; private set; } = null!;

        public string Subject { get; private set; } = null!;

        public string Description { get; private set; } = null!;

        public string Name { get; private set; } = null!;

        public string UserName { get; private set; } = null!;

        public string UserEmail { get; private set; } = null!;

        public bool IncludeSystemReport { get; private set; }

        public BlobId? SystemReportBlobId { get; private set; }
        public ReferenceCollection CcRecipients { get; private set; } = null!;

        public ReferenceCollection AttachedFiles { get; private set; } = null!;

        /// <summary>
        /// Optional arguments left null keep the defaults: empty collections and no system report
        /// blob.
        /// </summary>
        public static SupportRequest Create(
            SupportRequestId id,
            string subject,
            string description,
            string userName,
            string userEmail,
            bool includeSystemReport,
            List<string>? ccRecipients = null,
            BlobId? systemReportBlobId = null,
            List<string>? attachedFileReferences = null)
        {
            var createdSupportRequest = new SupportRequest(id,
                subject,
                description,
                userName,
                userEmail,
                includeSystemReport);

            // A list passed in replaces the empty collection; a null list keeps the empty one.
            if (ccRecipients is not null)
            {
                createdSupportRequest.CcRecipients = new ReferenceCollection(ccRecipients);
            }

            if (attachedFileReferences is not null)
            {
                createdSupportRequest.AttachedFiles = new ReferenceCollection(attachedFileReferences);
            }

            createdSupportRequest.SystemReportBlobId = systemReportBlobId;

            // Raised after every field is set, so the event holds the finished request. Its
            // ToApiEvent carries only the Id.
            createdSupportRequest.DomainEvents.Raise(new SupportRequestCreatedDomainEvent(createdSupportRequest));

            return createdSupportRequest;
        }
    }

    class SupportRequestEntityTypeConfiguration : IEntityTypeConfiguration<SupportRequest>
    {
        public void Configure(EntityTypeBuilder<SupportRequest> builder)
        {
            builder.HasKey(x => x.Id);

            builder.Property(x => x.DataVersion)
                .IsRowVersion();

            builder.Property(x => x.Name).IsRequired();
            builder.Property(x => x.Subject).IsRequired();
            builder.Property(x => x.Description).IsRequired();
            builder.Property(x => x.UserName).IsRequired();
            builder.Property(x => x.UserEmail).IsRequired();
        }
    }
}
