/*
 * Pipeline step that times each incoming physical message. While the rest of the pipeline runs, a
 * background watchdog logs an information entry once every detection interval, giving the elapsed
 * seconds and the message's trace tags. The watchdog is cancelled in a finally block, so it stops
 * whether the handler succeeds or throws.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Halibut.Util;
using NServiceBus.Pipeline;
using Octopus.Core.Infrastructure.Logging;
using Serilog;
using Octopus.Core.Infrastructure.ServiceBus.Logging;
using Octopus.Core.Properties;

namespace Octopus.Core.Infrastructure.ServiceBus;

public class LongRunningMessageHandlerDetectionBehavior : Behavior<IIncomingPhysicalMessageContext>
{
    const int DefaultDetectionIntervalMinutes = 15;
    
    // Default 15 minute detection interval, can be changed with OCTOPUS_NServiceBus_LongRunningHandlerDetectionMinutes env var. 
    static readonly TimeSpan DetectionInterval = GetDetectionInterval();

    public class Registration : RegisterStep
    {
        public Registration() : base(nameof(LongRunningMessageHandlerDetectionBehavior), typeof(LongRunningMessageHandlerDetectionBehavior), "Detects messages that take a long time to process", b => new LongRunningMessageHandlerDetectionBehavior())
        {
            // These calls place the step before each named step when that step is registered; any
            // that are missing are skipped.
            InsertBeforeIfExists("SaveChangesBehaviour");
            InsertBeforeIfExists("MessageContextDataCapturingBehavior");
            InsertBeforeIfExists("PhysicalLogBehaviour");
        }
    }
    public override async Task Invoke(IIncomingPhysicalMessageContext context, Func<Task> next)
    {

        var traceContext = context.Extensions.GetOrCreate<ServiceBusTraceContext>();

        using (var cts = new CancellationTokenSource())
        {
            var watchDogToken = cts.Token;
            try
            {
                
                // The watchdog task is not awaited, so next() runs alongside it. It watches the
                // token that the finally block cancels.
                _ = Task.Run(async () =>
                {
                    var sw = Stopwatch.StartNew();
                    while (!watchDogToken.IsCancellationRequested)
                    {  
                        await DelayWithoutException.Delay(DetectionInterval, watchDogToken);

                        // The token is checked again after the delay so nothing is logged if the
                        // handler finished during the wait. With the 15 minute default, entries
                        // appear at about 900s, 1800s and so on.
                        if (watchDogToken.IsCancellationRequested)
                            return;

                        var otelTags = traceContext.GenerateOTelTags();
                        Log.Logger.ForContext<LongRunningMessageHandlerDetectionBehavior>()
                            .WithTheAbilityToEnableMonitoringFor(LogMessageKeys.LongRunningMessageHandler)
                            .ForContextFromDictionaryWithNullableValues(otelTags)
                            .Information("Message has been running for {Duration}s", sw.Elapsed.TotalSeconds);
                    }
                }, watchDogToken);

                await next().ConfigureAwait(false);
            }
            finally
            {
                await cts.CancelAsync();
            }
        }
    }

    private static TimeSpan GetDetectionInterval()
    {
        return TimeSpan.FromMinutes(EnvironmentVariables.TryGetOrDefault(
            "OCTOPUS_NServiceBus_LongRunningHandlerDetectionMinutes",
            DefaultDetectionIntervalMinutes));
    }
}
