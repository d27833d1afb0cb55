/*
 * Publishes action events through the mediator. It supplies the publishing hook of
 * BaseEventPublisher, so each event is sent inside its own unit of work.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

public class ActionEventPublisher : BaseEventPublisher
{
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public ActionEventPublisher(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    /// <summary>
    /// Resolves IMediator from a unit of work opened by the executor and publishes the event with
    /// the executor's token. The name "PublishEvent" is passed to the executor alongside.
    /// </summary>
    protected override async Task PublishEvent(ActionEvent actionEvent, CancellationToken cancellationToken)
    {
        await unitOfWorkExecutor.Execute<IMediator>(async (mediator, ct) => { await mediator.Publish(actionEvent, ct); }, cancellationToken, "PublishEvent");
    }
}
