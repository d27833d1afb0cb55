/*
 * Reacts to a machine being deleted by removing that machine from the usage read model of every
 * server certificate its endpoint referenced. Nothing happens while the certificate-usages feature
 * toggle is off. Each affected read model is updated and saved separately.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Machines.Events;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;

namespace Octopus.Core.Model.Machines.Rules.WhenAMachineIsDeleted;

class RemoveMachineFromCertificateUsagesReadModels : IHandleDomainEvent<MachineDeletedDomainEvent>
{
    readonly IDocumentStore<CertificateUsagesReadModel, string> documentStore;
    readonly ICertificateUsagesReadModelProvider readModelProvider;
    readonly CertificateUsagesReadModelFeatureToggle featureToggle;

    public RemoveMachineFromCertificateUsagesReadModels(
        IDocumentStore<CertificateUsagesReadModel, string> documentStore,
        ICertificateUsagesReadModelProvider readModelProvider,
        CertificateUsagesReadModelFeatureToggle featureToggle)
    {
        this.documentStore = documentStore;
        this.readModelProvider = readModelProvider;
        this.featureToggle = featureToggle;
    }

    public async Task Handle(MachineDeletedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        if (!featureToggle.IsEnabled)
        {
            return;
        }

        // Related documents come as pairs of id and document type. Only server certificate ids are
        // kept and converted to certificate ids.
        var certificateIds = domainEvent.Machine.Endpoint.GetRelatedDocuments()
            .Where(u => u.Item2 == DocumentType.ServerCertificate)
            .Select(u => u.Item1.ToCertificateId()).ToArray();
        // Only the read models the provider returns are updated.
        var readModels = await readModelProvider.TryGetMany(certificateIds, cancellationToken);
        foreach (var readModel in readModels)
        {
            readModel.RemoveUsage(CertificateUsageReferrerType.Machine, domainEvent.Machine.Id);
            await documentStore.Update(readModel, cancellationToken);
        }
    }
}
