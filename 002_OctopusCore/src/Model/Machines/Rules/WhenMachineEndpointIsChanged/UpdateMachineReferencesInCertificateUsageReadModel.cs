/*
 * Keeps certificate usage read models in step when a deployment target's endpoint changes. The
 * server certificate references of the previous endpoint are compared with those of the machine's
 * current endpoint, and the machine is removed from certificates it no longer uses and added to
 * ones it now uses. Machines that are not deployment targets, and every event while the feature
 * toggle is off, are ignored. All saves go through the store returned by AsSystemRunner.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Events;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;

namespace Octopus.Core.Model.Machines.Rules.WhenMachineEndpointIsChanged;

class UpdateMachineReferencesInCertificateUsageReadModel : IHandleDomainEvent<MachineEndpointChangedDomainEvent>
{
    readonly ICertificateUsagesReadModelProvider readModelProvider;
    readonly IDocumentStore<CertificateUsagesReadModel, string> documentStore;
    readonly CertificateUsagesReadModelFeatureToggle featureToggle;

    public UpdateMachineReferencesInCertificateUsageReadModel(
        ICertificateUsagesReadModelProvider readModelProvider,
        IDocumentStore<CertificateUsagesReadModel, string> documentStore,
        CertificateUsagesReadModelFeatureToggle featureToggle)
    {
        this.readModelProvider = readModelProvider;
        this.documentStore = documentStore.AsSystemRunner();
        this.featureToggle = featureToggle;
    }

    public async Task Handle(MachineEndpointChangedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        if (!featureToggle.IsEnabled)
        {
            return;
        }

        // We only need to care about deployment targets.
        if (domainEvent.Machine is not DeploymentTarget)
        {
            return;
        }

        // With no previous endpoint the previous set is empty, so every current certificate
        // reference counts as an addition.
        var previousCertificateReferences = domainEvent.Endpoint?.GetRelatedDocuments()
            .Where(u => u.Item2 == DocumentType.ServerCertificate).Select(u => u.Item1).ToArray() ?? [];
        var newCertificateReferences = domainEvent.Machine.Endpoint.GetRelatedDocuments()
            .Where(u => u.Item2 == DocumentType.ServerCertificate).Select(u => u.Item1).ToArray();

        // With previous {A, B} and new {B, C}, A is removed and C is added, while B is left
        // untouched. A certificate therefore never appears in both lists, so each read model is
        // saved at most once.
        var toRemove = previousCertificateReferences.Except(newCertificateReferences).Distinct().ToArray();
        var toAdd = newCertificateReferences.Except(previousCertificateReferences).Distinct().ToArray();
        // One fetch covers both removals and additions; a removal with no read model in that result
        // is skipped, while an addition without one throws.
        var readModels = await readModelProvider.TryGetMany(toRemove.Concat(toAdd).Select(x => x.ToCertificateId()).ToArray(), cancellationToken);

        foreach (var certificateId in toRemove)
        {
            // The read model is matched by the raw reference id.
            var certificateUsageReadModel = readModels.FirstOrDefault(r => r.Id == certificateId);
            if (certificateUsageReadModel is null)
            {
                continue;
            }
            certificateUsageReadModel.RemoveUsage(CertificateUsageReferrerType.Machine, domainEvent.Machine.Id);

            await documentStore.Update(certificateUsageReadModel, cancellationToken);
        }

        foreach (var certificateId in toAdd)
        {
            var certificateUsageReadModel = readModels.First(r => r.Id == certificateId);
            certificateUsageReadModel.AddUsage(CertificateUsageReferrerType.Machine, domainEvent.Machine.Id);

            await documentStore.Update(certificateUsageReadModel, cancellationToken);
        }
    }
}
