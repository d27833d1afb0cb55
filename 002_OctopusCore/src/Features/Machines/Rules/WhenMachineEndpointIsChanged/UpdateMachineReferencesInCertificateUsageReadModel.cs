/*
 * Keeps the certificate usage read models in step with the certificates a machine's endpoint
 * refers to, running when a machine endpoint changes. It loads the deployment target and queries
 * the read models that already list it as a Machine referrer. It then takes the certificate ids
 * from the endpoint's related documents and fetches their read models through the provider. Two
 * set differences decide which read models gain the machine usage and which lose it, and each
 * changed read model is written back on its own.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.MessageContracts.Features.Machines.Events;

namespace Octopus.Core.Features.Machines.Rules.WhenMachineEndpointIsChanged;

[Endpoint("CoreEndpoint")]
internal class UpdateMachineReferencesInCertificateUsageReadModel : IHandleMessages<MachineEndpointChangedEvent>
{
    readonly ICertificateUsagesReadModelProvider readModelProvider;
    readonly IDocumentStore<CertificateUsagesReadModel, string> readModelStore;
    readonly IReadOnlyDocumentStore<Model.Machines.DeploymentTargets.DeploymentTarget, string> deploymentTargetStore;

    public UpdateMachineReferencesInCertificateUsageReadModel(ICertificateUsagesReadModelProvider readModelProvider, IDocumentStore<CertificateUsagesReadModel, string> readModelStore, IReadOnlyDocumentStore<Model.Machines.DeploymentTargets.DeploymentTarget, string> deploymentTargetStore)
    {
        this.readModelProvider = readModelProvider;
        this.readModelStore = readModelStore;
        this.deploymentTargetStore = deploymentTargetStore;
    }

    public async Task Handle(MachineEndpointChangedEvent message, IMessageHandlerContext context)
    {
        // The null-conditional call means nothing is tagged when no trace activity is current.
        Activity.Current?.AddTag(ActivityTags.ReadModelName, "certificate_usages");

        var deploymentTarget = await deploymentTargetStore.GetOrNullAsync(message.Id.Value, context.CancellationToken);

        // A target that no longer exists has no endpoint to compare against, so the read models
        // are left untouched.
        if (deploymentTarget is null)
        {
            return;
        }

        var currentReadModels = await readModelStore.Query()
            .Where(rm => rm.Usages.Any(u => u.ReferrerType == CertificateUsageReferrerType.Machine && u.ReferrerId == deploymentTarget.Id))
            .ToListAsync(context.CancellationToken);

        // Related documents are (id, type) pairs, so only pairs whose type is Certificate are
        // kept, and their ids are converted to certificate ids.
        var certificateIds = deploymentTarget.Endpoint
            .GetRelatedDocuments()
            .Where(u => u.Item2 == DocumentType.Certificate)
            .Select(u => CertificateIdExtensionMethods.ToCertificateId(u.Item1))
            .ToArray();

        var currentCertificatesReferences = await readModelProvider.TryGetMany(certificateIds, context.CancellationToken);

        // Except uses the read model type's default equality. For example, if the machine is
        // listed on A and B and the endpoint now refers to B and C, A loses the usage, C gains it
        // and B is not written.
        var toAdd = currentCertificatesReferences.Except(currentReadModels);
        var toRemove = currentReadModels.Except(currentCertificatesReferences);

        foreach (var removed in toRemove)
        {
            removed.RemoveUsage(CertificateUsageReferrerType.Machine, deploymentTarget.Id);
            // Each read model is updated in its own store call, so a failure part way leaves
            // earlier updates in place.
            await readModelStore.Update(removed, context.CancellationToken);
        }

        foreach (var added in toAdd)
        {
            added.AddUsage(CertificateUsageReferrerType.Machine, deploymentTarget.Id);
            await readModelStore.Update(added, context.CancellationToken);
        }
    }
}
