/*
 * Runs package retention for a step through the idempotent Calamari integrator and reports the
 * outcome as an event. HandleToCompletion is awaited first, so the success event, stamped with the
 * current clock instant, is published only after it returns normally. Any exception instead
 * produces a failure event carrying the exception message and its own timestamp.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using NodaTime;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.Integrations.PackageAcquisition;

[Endpoint("ExecutionsEndpoint")]
public class RunPackageRetention : IHandleSideEffect<RunPackageRetentionSideEffect>
{
    readonly IIdempotentCalamariIntegrator idempotentCalamariIntegrator;
    readonly IClock clock;

    public RunPackageRetention(IIdempotentCalamariIntegrator idempotentCalamariIntegrator, IClock clock)
    {
        this.idempotentCalamariIntegrator = idempotentCalamariIntegrator;
        this.clock = clock;
    }

    public async Task Handle(RunPackageRetentionSideEffect sideEffect, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle RunPackageRetentionSideEffect");
        
        try 
        { 
            // Because this is awaited inside the try, both its exceptions and cancellation through
            // the context token are reported as a failed run.
            await idempotentCalamariIntegrator.HandleToCompletion(sideEffect, context.CancellationToken);
            var ackEvent = new PackageRetentionRunSucceededServiceBusEvent(
                sideEffect.ProcessExecutionId,
                sideEffect.StepExecutionId,
                clock.GetCurrentInstant());
            await context.Publish(ackEvent);
        }
        catch (Exception e)
        {
            // The timestamp is read when the failure is handled, not when the run started.
            var ackEvent = new PackageRetentionRunFailedServiceBusEvent(
                sideEffect.ProcessExecutionId,
                sideEffect.StepExecutionId,
                e.Message,
                clock.GetCurrentInstant());
            await context.Publish(ackEvent);
        }
    }
}
