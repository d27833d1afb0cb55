/*
 * Polls a script service for a started script's status until it reports completion, then completes
 * it and returns the exit code with its filtered output. Each poll asks for logs from the sequence
 * number the previous response returned, and every batch of logs is written into one shared
 * ScriptOutputFilter. Polls wait 500 ms at first and back off to 5 s. When the task is cancelled,
 * polls become cancel requests until the script reports complete. The optional artifact callback
 * runs after polling but before the script is completed.
 */
using System;
using System.Collections.Generic;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Tasks;
using Octopus.Time;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Tentacles
{
    public class ScriptObserver : IScriptObserver
    {
        readonly IScriptService scripts;
        readonly ITaskContext taskContext;
        readonly ISleep sleep;

        public ScriptObserver(IScriptService scripts, ITaskContext taskContext, ISleep sleep)
        {
            this.scripts = scripts;
            this.taskContext = taskContext;
            this.sleep = sleep;
        }

        public ScriptResult ObserveUntilComplete(ScriptTicket ticket)
        {
            return ObserveUntilComplete(ticket, null);
        }

        /// <summary>
        /// The filter collects every log batch across all polls and the final completion call, and
        /// the result is built from it. collectArtifacts may be null; it is then skipped.
        /// </summary>
        public ScriptResult ObserveUntilComplete(ScriptTicket ticket, Action<IEnumerable<CollectedArtifact>> collectArtifacts)
        {
            var filter = new ScriptOutputFilter();
            return new ScriptResult(ObserveThenFinish(ticket, filter, collectArtifacts).ExitCode, filter);
        }

        ScriptStatusResponse ObserveThenFinish(ScriptTicket ticket, ScriptOutputFilter output, Action<IEnumerable<CollectedArtifact>> collectArtifacts)
        {
            // Starting at long.MinValue requests logs from the very beginning. After that, each
            // response's NextLogSequence carries into the next request so no log batch is read
            // twice.
            var next = long.MinValue;

            // Observe until complete
            next = ObserveUntilComplete(ticket, next, output);

            // Events for the server to collect artifacts *before* completing
            collectArtifacts?.Invoke(output.Artifacts);

            // Complete
            return Finish(ticket, next, output);
        }

        long ObserveUntilComplete(ScriptTicket ticket, long next, ScriptOutputFilter output)
        {
            var iteration = 0;
            ScriptStatusResponse status;
            do
            {
                // The wait comes before every request, including the first, so iteration 0 already
                // waits 500 ms.
                taskContext.SleepUnlessCancelled(TimeSpan.FromMilliseconds(CalculatePollDelay(iteration++)));

                status = GetStatusOrCancel(ticket, next);

                next = status.NextLogSequence;

                ParseProcessOutput(status, output);
            } while (status.State != ProcessState.Complete);

            return next;
        }

        ScriptStatusResponse GetStatusOrCancel(ScriptTicket ticket, long next)
        {
            // Once cancellation is requested, each later poll sends CancelScript rather than
            // GetStatus. The loop still runs until the state is Complete, so logs written while
            // cancelling are still read.
            return taskContext.IsCancellationRequested ? scripts.CancelScript(new CancelScriptCommand(ticket, next)) : scripts.GetStatus(new ScriptStatusRequest(ticket, next));
        }

        ScriptStatusResponse Finish(ScriptTicket ticket, long next, ScriptOutputFilter output)
        {
            // Uses the last sequence number so that logs produced after the final poll are
            // collected. output.Finish runs only after that last write.
            var status = scripts.CompleteScript(new CompleteScriptCommand(ticket, next));
            ParseProcessOutput(status, output);
            output.Finish();

            return status;
        }

        static void ParseProcessOutput(ScriptStatusResponse status, ScriptOutputFilter output)
        {
            output.Write(status.Logs);
        }

        /// <remarks>
        /// We don't want to DoS a Tentacle so we back off the polling
        /// over time if a script is taking a long time to complete
        /// </remarks>
        static int CalculatePollDelay(int i)
        {
            // Worked values: i from 0 to 20 gives 500 ms. i = 21 gives 1 × 1.5 × 500 = 750 ms, and
            // i = 26 gives 4500 ms. From i = 27 (5250 ms) on, the delay is capped at 5000 ms.
            if (i <= 20)
            {
                return 500;
            }

            return (int)Math.Min(5000, (i - 20) * 1.5 * 500);
        }
    }
}
