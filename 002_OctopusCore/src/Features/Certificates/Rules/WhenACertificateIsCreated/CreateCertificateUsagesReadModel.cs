/*
 * Reacts to a certificate-created domain event by adding a usages read model for that certificate
 * with an empty list of usage records. Before writing, it tags the current tracing activity, when
 * one exists, with the read model name.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Certificates.Events;
using Octopus.Core.Persistence;
using Activity = System.Diagnostics.Activity;

namespace Octopus.Core.Features.Certificates.Rules.WhenACertificateIsCreated;

public class CreateCertificateUsagesReadModel : IHandleDomainEvent<CertificateCreatedDomainEvent>
{
    readonly IDocumentStore<CertificateUsagesReadModel, string> readModelStore;

    public CreateCertificateUsagesReadModel(IDocumentStore<CertificateUsagesReadModel, string> readModelStore)
    {
        this.readModelStore = readModelStore;
    }

    public async Task Handle(CertificateCreatedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        Activity.Current?.AddTag(ActivityTags.ReadModelName, "certificate_usages");

        // Built from the certificate carried in the event, starting with no usage records.
        var readModel = new CertificateUsagesReadModel(domainEvent.Certificate, new List<CertificateUsageRecord>());
        await readModelStore.Add(readModel, cancellationToken);
    }
}
