/*
 * Runs one planned work item's callback and keeps any exception it raised, so the owner can read
 * the exception afterwards instead of catching it. OctoThreadClosure executes the callback inside
 * the item's log block and never lets an exception escape. WorkItem pairs a closure with the
 * thread running it, and reports completion or joins that thread.
 */
using System;
using System.Threading;
using CalvaDor.Orchestration.Targets.Tasks;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks
{
    public class OctoThreadClosure<T>
    {
        private readonly Planned<T> item;
        private readonly Action<T> executeCallback;
        private readonly ILogWithContext log = Log.Octopus();

        public OctoThreadClosure(Planned<T> item, Action<T> executeCallback)
        {
            this.item = item;
            this.executeCallback = executeCallback;
        }

        public Exception Exception { get; private set; }

        /// <summary>
        /// Inner catches log by exception type: cancellation as info, controlled failures as error,
        /// everything else as fatal. Each stores the exception, and finally always finishes the log
        /// block. The outer catch handles failures from entering or leaving the block or from
        /// logging itself, and keeps an already captured exception rather than overwriting it.
        /// </summary>
        public void Execute()
        {
            try
            {
                using (log.WithinBlock(item.LogContext))
                {
                    try
                    {
                        executeCallback(item.WorkItem);
                    }
                    catch (OperationCanceledException e)
                    {
                        log.Info(e.Message);

                        Exception = e;
                    }
                    catch (ControlledFailureException e)
                    {
                        log.Error(e.Message);

                        Exception = e;
                    }
                    catch (ActionFailedException e)
                    {
                        // Only the exception's message is logged, wrapped in a fixed sentence.
                        log.Fatal($"The action {e.Message} failed");

                        Exception = e;
                    }
                    catch (Exception e)
                    {
                        log.Fatal(e.Message);

                        Exception = e;
                    }
                    finally
                    {
                        log.Finish();
                    }
                }
            }
            catch (Exception ex)
            {
                if (Exception == null)
                    Exception = ex;
            }
        }
    }

    public class WorkItem<T>
    {
        private readonly Thread thread;
        private readonly OctoThreadClosure<T> closure;

        public WorkItem(Thread thread, OctoThreadClosure<T> closure)
        {
            this.thread = thread;
            this.closure = closure;
        }

        /// <summary>
        /// Only meaningful once the thread has finished, because the closure sets it while running.
        /// </summary>
        public Exception Exception => closure.Exception;

        public bool HasCompleted()
        {
            // An unstarted thread reports Unstarted rather than Stopped, so this returns false
            // until the thread has run and ended.
            return thread.ThreadState == ThreadState.Stopped;
        }

        public void WaitForCompletion()
        {
            // Blocks with no timeout until the thread ends; Thread.Join throws if the thread was
            // never started.
            thread.Join();
        }
    }
}
