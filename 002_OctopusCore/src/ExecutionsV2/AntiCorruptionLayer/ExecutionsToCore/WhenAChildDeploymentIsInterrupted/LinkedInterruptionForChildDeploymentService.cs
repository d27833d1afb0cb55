/*
 * Creates a manual-intervention interruption on a parent deployment's task and links it to the
 * child task's pending interruptions. An id is allocated first and the interruption is built in
 * memory. One unit of work then inserts it and appends its id to each pending child interruption.
 * A second, separate unit of work publishes an in-process deployment event. The returned
 * service-bus event carries the parent interruption id and the linked child ids.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model;
using Octopus.Core.Model.Forms;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Forms;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using InterruptionType = Octopus.Core.Resources.InterruptionType;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsInterrupted;

public class LinkedInterruptionForChildDeploymentService : ILinkedInterruptionForChildDeploymentService
{
    readonly IIdAllocator idAllocator;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public LinkedInterruptionForChildDeploymentService(IIdAllocator idAllocator, IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.idAllocator = idAllocator;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public async Task<LinkedInterruptionForChildDeploymentCreatedServiceBusEvent> CreateInterruption(
        CreateLinkedInterruptionForChildDeploymentCommand message, CancellationToken cancellationToken)
    {
        // The id is allocated before any unit of work runs, so the interruption can be fully
        // built, id included, before anything is written.
        var id = await idAllocator.AllocateIdAsync<Model.ServerTasks.Interruption, string>(cancellationToken);

        var spaceId = message.SpaceId;

        // The interruption is attached to the parent server task and uses the message's task log
        // correlation id.
        var parentTaskInterruption = new Model.ServerTasks.Interruption(spaceId, id, message.Title, InterruptionType.ManualIntervention, message.TaskLogCorrelationId.Value,
            message.ParentServerTaskId.Value, false, null);
        parentTaskInterruption.RelatedDocumentIds.Add(message.ParentDeploymentId.Value);
        parentTaskInterruption.RelatedDocumentIds.Add(message.ParentServerTaskId.Value);
        parentTaskInterruption.RelatedDocumentIds.Add(message.ProjectId.Value);
        parentTaskInterruption.RelatedDocumentIds.Add(message.EnvironmentId.Value);
        parentTaskInterruption.IsLinkedToOtherInterruption = true;

        // The tenant is added to the related documents only when the message carries one.
        if (message.TenantId is not null)
        {
            parentTaskInterruption.RelatedDocumentIds.Add(message.TenantId.Value);
        }

        // This runs after every related id has been added, so the denormalized references include
        // the optional tenant.
        parentTaskInterruption.DenormalizeSpecialRelatedDocumentReferences();

        var instructions = message.Instructions;
        // The instructions text becomes one paragraph element in the interruption's form.
        parentTaskInterruption.Form.AddElement("Instructions", new Paragraph(instructions));

        // The insert and the child updates share one unit of work, so the new interruption and its
        // links are handled together.
        var childInterruptionIds = await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
        {
            await queryExecutor.InsertAsync(parentTaskInterruption, ct);

            var childTaskId = message.ChildServerTaskId.Value;

            // Link the new parent interruption to any existing pending interruptions on the child task
            var childInterruptions = await queryExecutor.Query<Model.ServerTasks.Interruption>()
                .Where(i => i.TaskId == childTaskId && i.Status == InterruptionStatus.Pending).ToListAsync(ct);

            // Only pending child interruptions are linked. If there are none, the parent
            // interruption is still inserted and the returned array is empty.
            foreach (var childInterruption in childInterruptions)
            {
                childInterruption.LinkedInterruptionIds.Add(parentTaskInterruption.Id);
                queryExecutor.Update(childInterruption);
            }

            return childInterruptions.Select(i => i.Id.ToInterruptionId()).ToArray();
        }, cancellationToken, name: "CreateInterruption");

        // Publish an in-process event for the parent deployment
        await unitOfWorkExecutor.Execute(async (IMediator mediator, CancellationToken ct) =>
        {
            // This runs in its own unit of work and is reached only after the first unit of work
            // has returned, so the event follows a successful insert.
            await mediator.Publish(new DeploymentEvent(DeploymentEventType.InterruptionAssignedToChild, message.ParentDeploymentId,
                message.TaskLogCorrelationId), ct);
        }, cancellationToken, name: "CreateInterruption");

        // The child ids in the event are exactly the ones linked above, so subscribers see the
        // same set that was updated.
        return new LinkedInterruptionForChildDeploymentCreatedServiceBusEvent(message.ParentServerTaskId, message.ChildServerTaskId, spaceId,
            parentTaskInterruption.Id.ToInterruptionId(), childInterruptionIds);
    }
}
