/*
 * Follows a script started on a Tentacle until it completes and collects its logs into a
 * ScriptOutputFilter. Polling requests status from the next log sequence and feeds each batch of
 * logs to the filter. Once the task is cancelled, each poll sends a cancel command instead. At the
 * end a completion command is sent, the last logs are written and the filter is finished. The exit
 * code from the completion response and the filtered output form the returned result.
 */
using Octopus.Core.Tasks;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Tentacle.Contracts;
using System;
using System.Collections.Generic;

namespace CalvaDor.Orchestration.Targets.Tentacles
{
    public class ScriptObserver : IScriptObserver
    {
        readonly IScriptService scripts;
        readonly ITaskContext taskContext;

        public ScriptObserver(IScriptService scripts, ITaskContext taskContext)
        {
            this.scripts = scripts;
            this.taskContext = taskContext;
        }

        public ScriptResult ObserveUntilComplete(ScriptTicket ticket)
        {
            return ObserveUntilComplete(ticket, null);
        }

        public ScriptResult ObserveUntilComplete(ScriptTicket ticket, Action<IEnumerable<CollectedArtifact>> collectArtifacts)
        {
            ScriptOutputFilter output = new ScriptOutputFilter();
            var result = ObserveThenFinish(ticket, output, collectArtifacts);

            var exitCode = result.ExitCode;
            return new ScriptResult(exitCode, output);
        }
        
        ScriptStatusResponse ObserveThenFinish(ScriptTicket ticket, ScriptOutputFilter output, Action<IEnumerable<CollectedArtifact>> collectArtifacts)
        {
            // The first status request starts from long.MinValue; after that each response's
            // NextLogSequence is carried forward, so every request continues from where the
            // previous response ended.
            long next = long.MinValue;
            next = ObserveUntilComplete(ticket, next, output);

            // Artifacts are handed over before Finish, so the callback sees only artifacts parsed
            // from logs received during polling, not those from the completion response.
            collectArtifacts?.Invoke(output.Artifacts);

            return Finish(ticket, next, output);
        }

        long ObserveUntilComplete(ScriptTicket ticket, long next, ScriptOutputFilter output)
        {
            ScriptStatusResponse status;
            var i = 0;
            do
            {
                // The sleep happens before every request, including the first.
                taskContext.SleepUnlessCancelled(TimeSpan.FromMilliseconds(CalculatePollDelay(i++)));

                status = GetStatusOrCancel(ticket, next);
                next = status.NextLogSequence;

                ParseProcessOutput(status, output);
            }
            while (status.State != ProcessState.Complete);

            return next;
        }

        ScriptStatusResponse GetStatusOrCancel(ScriptTicket ticket, long next)
        {
            // Once cancellation is requested, every poll becomes a cancel command; the loop still
            // runs until the reported state is Complete.
            if (!taskContext.IsCancellationRequested)
                return scripts.GetStatus(new ScriptStatusRequest(ticket, next));

            return scripts.CancelScript(new CancelScriptCommand(ticket, next));
        }

        ScriptStatusResponse Finish(ScriptTicket ticket, long next, ScriptOutputFilter output)
        {
            var status = scripts.CompleteScript(new CompleteScriptCommand(ticket, next));
            ParseProcessOutput(status, output);

            output.Finish();
            return status;
        }

        static void ParseProcessOutput(ScriptStatusResponse status, ScriptOutputFilter output)
        {
            output.Write(status.Logs);
        }

        // this delay schedule will ramp up in intervals of 750ms until it reaches the maximum interval of 5s
        static int CalculatePollDelay(int i)
        {
            if (i <= 20)
                return 500;

            // Example: i = 21 gives 750 ms and i = 24 gives 3000 ms; from i = 27 (7 × 750 = 5250)
            // the value is capped at 5000 ms.
            return (int)Math.Min(5000.0, (i - 20) * 1.5 * 500.0);
        }
    }
}
