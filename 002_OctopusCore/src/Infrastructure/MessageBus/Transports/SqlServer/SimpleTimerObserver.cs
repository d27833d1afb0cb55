using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using static Octopus.Core.Threading.Barrier;

namespace Octopus.Core.Infrastructure.MessageBus.Transports.SqlServer
{
    /// <summary>
    /// An observer that releases the new events barrier on an interval. Just for testing and guarding of edge cases.
    /// <see cref="QueryNotificationObserver"/>
    /// </summary>
    public class SimpleTimerObserver : IObserver, IDisposable
    {
        readonly TimeSpan pollInterval;
        readonly NewEventsMightExist newEventsMightExistBarrier; // This is what we tell to release when we detect new events
        readonly ILogger logger;
        readonly CancellationTokenSource tokenSource; // Used to cancel the task running in the background

        Task? runningTask; // Track the running task we make to manage polling

        public SimpleTimerObserver(
            TimeSpan pollInterval,
            NewEventsMightExist newEventsMightExistBarrier,
            ILogger logger)
        {
            this.pollInterval = pollInterval;
            this.newEventsMightExistBarrier = newEventsMightExistBarrier;
            this.logger = logger;
            tokenSource = new CancellationTokenSource();
        }

        public void Start()
        {
            runningTask = Execute(tokenSource.Token);
        }


        /// <summary>
        /// Releases the barrier once per interval until cancelled. With a 5-second interval,
        /// readers wake at least every 5 seconds even if no notification arrives.
        /// </summary>
        async Task Execute(CancellationToken cancellationToken)
        {
            // Clearing the ambient activity stops this loop from being traced under whichever
            // caller started it.
            Activity.Current = null;
            logger.Verbose("Message bus observer starting.");
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(pollInterval, cancellationToken);
                    newEventsMightExistBarrier.Release();
                }
                catch (OperationCanceledException)
                {
                    //  Exiting
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An unhandled exception occurred while executing the polling observer.");
                }
            }

            logger.Verbose("Message bus observer stopped.");
        }

        public void Dispose()
        {
            tokenSource.Cancel(); // Tell the task polling for new messages to stop
            // This wait has no timeout, so Dispose blocks until the loop notices the cancellation.
            runningTask?.Wait();  // Wait for the task to die
        }
    }
}
