/*
 * Runs the rest of the message bus pipeline inside a unit of work named "MessageBus", completing
 * it on success and abandoning it before rethrowing if either the pipeline or Complete throws.
 */
using Octopus.Core.Infrastructure.UnitsOfWork;

namespace Octopus.Core.Infrastructure.MessageBus.Middleware;

public class UnitOfWorkMiddleware : IMessageBusMiddleware
{
    readonly IUnitOfWork unitOfWork;

    public UnitOfWorkMiddleware(IUnitOfWork unitOfWork)
    {
        this.unitOfWork = unitOfWork;
    }

    public async Task Invoke(MessageContext context, Func<CancellationToken, Task> next, CancellationToken cancellationToken)
    {
        unitOfWork.SetName("MessageBus");

        try
        {
            await next(cancellationToken);
            await unitOfWork.Complete(cancellationToken);
        }
        catch (Exception)
        {
            await unitOfWork.Abandon(cancellationToken);
            throw;
        }
    }
}
