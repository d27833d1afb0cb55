/*
 * Handles a CertificateDeletedEvent message on the endpoint named CoreEndpoint by removing the
 * usages read model stored under the deleted certificate's id. First it tags the current tracing
 * activity, if any, with the read model name.
 */
using System.Diagnostics;
using NServiceBus;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Certificates;

namespace Octopus.Core.Features.Certificates.Rules.WhenACertificateIsDeleted;

[Endpoint("CoreEndpoint")]
public class DeleteAssociatedCertificateUsagesReadModel : IHandleMessages<CertificateDeletedEvent>
{
    readonly IDocumentStore<CertificateUsagesReadModel, string> readModelStore;

    public DeleteAssociatedCertificateUsagesReadModel(IDocumentStore<CertificateUsagesReadModel, string> readModelStore)
    {
        this.readModelStore = readModelStore;
    }

    public async System.Threading.Tasks.Task Handle(CertificateDeletedEvent message, IMessageHandlerContext context)
    {
        Activity.Current?.AddTag(ActivityTags.ReadModelName, "certificate_usages");

        // A missing read model is not an error. The lookup may return null, in which case nothing
        // is removed, so a repeated event for the same id just finds nothing.
        var readModel = await readModelStore.GetOrNullAsync(message.Id, context.CancellationToken);

        if (readModel != null)
            await readModelStore.Remove(readModel, context.CancellationToken);
    }
}
