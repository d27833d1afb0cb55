/*
 * Replaces a certificate's data with new data and an optional password. It rejects blank data,
 * loads the existing certificate and asks it to produce a replacement. The replacement is added as
 * a new document and the existing one is saved. A CertificateReplaced audit event then names the
 * old certificate and also relates to the new one. The response describes the new certificate, not
 * the old one.
 */
using Octopus.Core.Features.Certificates.Mapping;
using Octopus.Core.Features.Certificates.MessageContracts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Certificates;

public class ReplaceCertificateCommandHandler : IHandleCommand<ReplaceCertificateCommand, ReplaceCertificateResponse>
{
    readonly IDocumentStore<Model.Certificate, string> certificateStore;
    readonly IEventStore eventStore;
    readonly Lazy<ISpacePartition> spacePartition;
    readonly ICreateCertificateResourceFromCertificate certificateResourceCreator;

    public ReplaceCertificateCommandHandler(
        IDocumentStore<Model.Certificate, string> certificateStore,
        IEventStore eventStore,
        Lazy<ISpacePartition> spacePartition,
        ICreateCertificateResourceFromCertificate certificateResourceCreator)
    {
        this.certificateStore = certificateStore;
        this.eventStore = eventStore;
        this.spacePartition = spacePartition;
        this.certificateResourceCreator = certificateResourceCreator;
    }

    public async Task<ReplaceCertificateResponse> Handle(ReplaceCertificateCommand command, CancellationToken cancellationToken)
    {
        // Checked before any loading, so blank or whitespace-only data fails without touching the
        // store.
        if (string.IsNullOrWhiteSpace(command.CertificateData))
            throw new DomainException("No Certificate Data was provided.");

        var original = await certificateStore.GetAsync(command.Id.Value, cancellationToken);
        var replaced = original.Replace(command.CertificateData, command.Password);

        // The new certificate is added through a store view with all permissions, while the
        // original is saved afterwards through the normal store.
        await certificateStore.AsUserWithAllPermissions().Add(replaced, cancellationToken);
        await certificateStore.Update(original, cancellationToken);

        // The event's space id comes from the lazily resolved space partition, which is only read
        // here.
        await eventStore.StoreAsync(Event.Build(EventCategory.CertificateReplaced, spacePartition.Value.GetSpaceId<Event>())
            .Append(original.GetType().DisplayName())
            .Append(" ")
            .AppendReference(original.Name, original.Id)
            .Append(" was replaced")
            .AlsoRelatesTo(replaced.Id),
            cancellationToken);

        return new ReplaceCertificateResponse(certificateResourceCreator.Create(replaced));
    }
}
