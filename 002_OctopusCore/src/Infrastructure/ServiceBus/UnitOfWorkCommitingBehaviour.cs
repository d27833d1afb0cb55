/*
 * Incoming logical step that wraps the rest of the pipeline in a unit of work. It completes the
 * unit after the handlers succeed, and on any failure it abandons the unit and rethrows.
 */
using System.Threading.Tasks;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using NServiceBus;
using NServiceBus.Pipeline;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;
using Octopus.Core.Infrastructure.UnitsOfWork;

namespace Octopus.Core.Infrastructure.ServiceBus
{
    public class UnitOfWorkCommitingBehaviour : Behavior<IIncomingLogicalMessageContext>
    {
        public override async Task Invoke(IIncomingLogicalMessageContext context, System.Func<Task> next)
        {
            using var invokeActivity = ServiceBusActivitySource.Source.StartActivity("UnitOfWorkCommitingBehaviour,Invoke");
            var unitOfWork = context.Builder.GetRequiredService<IUnitOfWork>();
            try
            {
                await next().ConfigureAwait(false);
            
                using var completeActivity = ServiceBusActivitySource.Source.StartActivity("UnitOfWorkCommitingBehaviour,Complete");
            
                // Complete sits inside the try block, so a failure while committing also leads to
                // the unit being abandoned and the exception rethrown.
                await unitOfWork.Complete(context.CancellationToken).ConfigureAwait(false);
            }
            catch (System.Exception exception)
            {
                // Activities are null when no listener samples the source, which is why these
                // calls use null checks.
                invokeActivity?.AddEvent(new ActivityEvent("Abandoning unit of work."));
                invokeActivity?.AddException(exception);
                await unitOfWork.Abandon(context.CancellationToken).ConfigureAwait(false);
                // Rethrowing keeps the failure visible to earlier steps rather than letting the
                // message count as handled.
                throw;
            }
        }
    }
}
