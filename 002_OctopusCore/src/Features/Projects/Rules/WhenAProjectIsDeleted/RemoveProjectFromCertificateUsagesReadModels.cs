/*
 * When a project is deleted, this handler strips the project's references from the certificate
 * usages read models that list it. It queries for read models with a usage whose referrer is a
 * Project matching the deleted project's id. It then removes that usage in memory and writes each
 * model back one at a time.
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
using CalvaDor.MessageContracts.Features.Projects.Events;
using Serilog;

namespace Octopus.Core.Features.Projects.Rules.WhenAProjectIsDeleted
{
    [Endpoint("CoreEndpoint")]
    class RemoveProjectFromCertificateUsagesReadModels : IHandleMessages<ProjectDeletedEvent>
    {
        readonly IDocumentStore<CertificateUsagesReadModel, string> readModelStore;
        readonly ILogger logger;

        public RemoveProjectFromCertificateUsagesReadModels(
            IDocumentStore<CertificateUsagesReadModel, string> readModelStore,
            ILogger logger)
        {
            this.readModelStore = readModelStore;
            this.logger = logger;
        }

        public async Task Handle(ProjectDeletedEvent e, IMessageHandlerContext context)
        {
            // Tags the current trace activity with the read model name; the null-conditional makes
            // this a no-op when no activity is active.
            Activity.Current?.AddTag(ActivityTags.ReadModelName, "certificate_usages");

            var affectedReadModels = await readModelStore.Query()
                .Where(rm => rm.Usages.Any(u =>
                    u.ReferrerType == CertificateUsageReferrerType.Project &&
                    u.ReferrerId == e.ProjectId.Value))
                .ToListAsync(context.CancellationToken);

            // Nothing references the project, so the handler logs and returns without any writes.
            if (affectedReadModels.Count == 0)
            {
                logger.Debug("No read models found referencing {ProjectId}", e.ProjectId);
                return;
            }

            foreach (var readModel in affectedReadModels)
            {
                readModel.RemoveUsage(CertificateUsageReferrerType.Project, e.ProjectId.Value);
                // Each model is saved separately, so a failure partway through leaves the earlier
                // models already updated.
                await readModelStore.Update(readModel, context.CancellationToken);
                logger.Debug("Removed project reference {ProjectId} from Certificate usages read model for {CertificateId}", e.ProjectId, readModel.Id);
            }
        }
    }
}
