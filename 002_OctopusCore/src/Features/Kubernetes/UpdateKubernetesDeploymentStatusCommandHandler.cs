/*
 * Stores the latest reported status of one Kubernetes resource within a task, creating the record
 * on the first report and updating it afterwards. A record is identified by resource uuid, task,
 * action and target within the command's space. Reports whose check count is not newer than the
 * stored one are dropped, so replayed script output cannot overwrite fresher data.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Kubernetes;

namespace Octopus.Core.Features.Kubernetes
{
    public class UpdateKubernetesDeploymentStatusCommandHandler : IHandleCommand<UpdateKubernetesDeploymentStatusCommand, UpdateKubernetesDeploymentStatusResponse>
    {
        readonly IDocumentStore<KubernetesTaskResourceStatus, KubernetesTaskResourceStatusId> store;

        public UpdateKubernetesDeploymentStatusCommandHandler(IDocumentStore<KubernetesTaskResourceStatus, KubernetesTaskResourceStatusId> store)
        {
            this.store = store;
        }

        public async Task<UpdateKubernetesDeploymentStatusResponse> Handle(UpdateKubernetesDeploymentStatusCommand command, CancellationToken cancellationToken)
        {
            var forSpace = store.ForSpace(command.SpaceId);
            // Name and kind are not part of the lookup, so every report with the same uuid, task,
            // action and target updates one record, whatever name or kind it carries.
            var record = await forSpace.Query()
                                       .Where(resourceStatus =>
                                           resourceStatus.UuId == command.UuIdentifier &&
                                           resourceStatus.TaskId == command.TaskId &&
                                           resourceStatus.ActionId == command.ActionIdentifier &&
                                           resourceStatus.TargetId == command.TargetId)
                                       .FirstOrDefaultAsync(cancellationToken);

            // ExtractReportEntries() in KubernetesDeploymentStatusCheckCommandHandler, parses the output of a script,
            // which could contain old data due to replays, so if record already was added, and the checkCount is older, dont update the string
            if (record?.CheckCount >= command.CheckCount)
                return new UpdateKubernetesDeploymentStatusResponse();

            // When no record exists, record?.CheckCount is null and the lifted comparison above is
            // false, so a first report always reaches this branch. With a stored count of 3, an
            // incoming 3 was skipped above, while an incoming 4 goes on to the update.
            if (record is null)
            {
                // The id is allocated from the whole store rather than the space-scoped view, and
                // the new record is then added through the space view.
                var id = await store.AllocateId(cancellationToken);

                var resourceStatus = new KubernetesTaskResourceStatus(id,
                                                                      command.SpaceId,
                                                                      command.Name,
                                                                      command.TaskId,
                                                                      command.TargetId,
                                                                      command.ClusterName,
                                                                      command.ActionIdentifier,
                                                                      command.StepName,
                                                                      command.UuIdentifier,
                                                                      command.Kind,
                                                                      command.Group,
                                                                      command.Namespace,
                                                                      command.Status,
                                                                      command.Data,
                                                                      command.CheckCount,
                                                                      command.Remove);

                await forSpace.Add(resourceStatus, cancellationToken);
            }
            else
            {
                // Status, data and check count are overwritten together, so the stored count stays
                // matched to the stored data.
                record.ChangeStatus(command.Status);
                record.ChangeData(command.Data);
                record.ChangeCheckCount(command.CheckCount);

                // To maintain backwards compatibility with the server, we only mark a resource for removal if it's requested
                if (command.Remove)
                {
                    // Removal is one-way here, because a later report with Remove false leaves an
                    // earlier mark in place.
                    record.MarkAsRemoved();
                }

                await forSpace.Update(record, cancellationToken);
            }

            return new UpdateKubernetesDeploymentStatusResponse();
        }
    }
}
