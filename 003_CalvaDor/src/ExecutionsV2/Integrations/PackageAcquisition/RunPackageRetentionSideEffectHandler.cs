/*
 * Handles a package retention side effect by running all of its Calamari commands to completion
 * through the integrator. It then publishes a succeeded or failed retention event, stamped with
 * the clock's current instant.
 */
using System;
using System.Threading.Tasks;
using NodaTime;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using Octopus.Core.Infrastructure.ServiceBus;

namespace CalvaDor.ExecutionsV2.Integrations.PackageAcquisition
{
    [Endpoint("LowDbUsageExecutionsEndpoint")]
    public class RunPackageRetentionSideEffectHandler :  IHandleSideEffect<RunPackageRetentionSideEffect>
    {
        readonly IIdempotentCalamariIntegrator idempotentCalamariIntegrator;
        readonly IClock clock;

        public RunPackageRetentionSideEffectHandler(IIdempotentCalamariIntegrator idempotentCalamariIntegrator, IClock clock)
        {
            this.idempotentCalamariIntegrator = idempotentCalamariIntegrator;
            this.clock = clock;
        }
        
        public async Task Handle(RunPackageRetentionSideEffect sideEffect, IMessageHandlerContext context)
        {
            using var activity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle RunPackageRetentionSideEffect");

            try
            {
                // Uses the overload without an execution plan, so no guidance or transient target
                // skipping applies here.
                await idempotentCalamariIntegrator.HandleToCompletion(sideEffect, context.CancellationToken);
                var retentionRunSucceeded = new PackageRetentionRunSucceededServiceBusEvent(sideEffect.ProcessExecutionId, sideEffect.StepExecutionId, clock.GetCurrentInstant());
                // The publish sits inside the try, so if publishing the success event throws, a
                // failed event is published as well.
                await context.Publish(retentionRunSucceeded);
            }
            catch (Exception ex)
            {
                // Only the message text travels on the failed event; the exception is not
                // rethrown, so the bus treats the side effect as handled.
                var message = ex.Message;
                var retentionRunFailed = new PackageRetentionRunFailedServiceBusEvent(sideEffect.ProcessExecutionId, sideEffect.StepExecutionId, message, clock.GetCurrentInstant());
                await context.Publish(retentionRunFailed);
            }
        }
    }
}
