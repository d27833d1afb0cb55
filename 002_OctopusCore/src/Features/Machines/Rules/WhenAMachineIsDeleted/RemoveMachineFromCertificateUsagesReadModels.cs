/*
 * When a machine is deleted, this handler removes that machine from every certificate usages read
 * model that lists it. It first queries for the documents that hold a machine usage with the
 * deleted machine's id. Then it removes the usage from each document and saves it, logging each
 * change at debug level.
 */
#nullable enable
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Machines.Events;
using Serilog;

namespace Octopus.Core.Features.Machines.Rules.WhenAMachineIsDeleted
{
    [Endpoint("CoreEndpoint")]
    class RemoveMachineFromCertificateUsagesReadModels : IHandleMessages<MachineDeletedEventV3>
    {
        readonly IDocumentStore<CertificateUsagesReadModel, string> documentStore;
        readonly ILogger logger;

        public RemoveMachineFromCertificateUsagesReadModels(
            IDocumentStore<CertificateUsagesReadModel, string> documentStore,
            ILogger logger)
        {
            this.documentStore = documentStore;
            this.logger = logger;
        }

        public async Task Handle(MachineDeletedEventV3 e, IMessageHandlerContext context)
        {
            // The activity tag lets traces name which read model this handler was updating.
            Activity.Current?.AddTag(ActivityTags.ReadModelName, "certificate_usages");
            // Usages are matched on referrer type as well as id, so a non-machine usage that
            // happens to share the id value is left in place.
            var readModels = await documentStore.Query()
                .Where(rm => rm.Usages.Any(u => u.ReferrerType == CertificateUsageReferrerType.Machine && u.ReferrerId == e.MachineId.Value))
                .ToListAsync(context.CancellationToken);

            // Deleting a machine that no certificate referenced is normal. It only logs and
            // returns without writing anything.
            if (readModels.Count == 0)
            {
                logger.Debug("No read models found referencing {MachineId}", e.MachineId);
                return;
            }

            foreach (var readModel in readModels)
            {
                readModel.RemoveUsage(CertificateUsageReferrerType.Machine, e.MachineId.Value);
                // Each document is saved by its own Update call, in turn. An error partway through
                // leaves the earlier documents already updated.
                await documentStore.Update(readModel, context.CancellationToken);
                logger.Debug("Removed machine reference {MachineId} from Certificate usages read model for {CertificateId}",
                    e.MachineId,
                    readModel.Id);
            }
        }
    }
}
