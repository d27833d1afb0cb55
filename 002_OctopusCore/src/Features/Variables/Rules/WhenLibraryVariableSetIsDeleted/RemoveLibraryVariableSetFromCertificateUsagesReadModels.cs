/*
 * Keeps the certificate usages read models in step when a library variable set is deleted. The
 * handler queries the document store for every read model that lists the deleted set as a library
 * variable set referrer. It removes that usage from each model and writes each one back through
 * the same store.
 */
using System.Diagnostics;
using NServiceBus;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.LibraryVariableSets.Events;
using Serilog;

namespace Octopus.Core.Features.Variables.Rules.WhenLibraryVariableSetIsDeleted;

[Endpoint("CoreEndpoint")]
internal class RemoveLibraryVariableSetFromCertificateUsagesReadModels : IHandleMessages<LibraryVariableSetDeletedEvent>
{
    readonly IDocumentStore<CertificateUsagesReadModel, string> readModelStore;
    readonly ILogger logger;

    public RemoveLibraryVariableSetFromCertificateUsagesReadModels(
        IDocumentStore<CertificateUsagesReadModel, string> readModelStore,
        ILogger logger)
    {
        this.readModelStore = readModelStore;
        this.logger = logger;
    }

    public async Task Handle(LibraryVariableSetDeletedEvent e, IMessageHandlerContext context)
    {
        // Activity.Current is null when no trace is active, and in that case the tag is skipped.
        Activity.Current?.AddTag(ActivityTags.ReadModelName, "certificate_usages");

        var readModels = await readModelStore.Query()
            .Where(rm => rm.Usages.Any(u =>
                u.ReferrerType == CertificateUsageReferrerType.LibraryVariableSet &&
                u.ReferrerId == e.LibraryVariableSetId))
            .ToListAsync(context.CancellationToken);

        // An empty result ends the handler with only a debug log, so a repeated event for an
        // already removed set changes nothing.
        if (readModels.Count == 0)
        {
            logger.Debug("No read models found referencing {LibraryVariableSetId}", e.LibraryVariableSetId);
            return;
        }

        foreach (var readModel in readModels)
        {
            // The usage is removed in memory first and then saved; without the Update call the
            // stored model would keep the reference. Each model is saved before the next one is
            // handled.
            readModel.RemoveUsage(CertificateUsageReferrerType.LibraryVariableSet, e.LibraryVariableSetId);
            await readModelStore.Update(readModel, context.CancellationToken);
            logger.Debug("Removed LVS reference {LibraryVariableSetId} from Certificate usages read model for {CertificateId}",
                e.LibraryVariableSetId,
                readModel.Id);
        }
    }
}
