/*
 * Serializes work on an execution plan through the semaphore held by its SyncRoot, retrying until
 * the semaphore is acquired or the execution is cancelled. Enter makes one short attempt, then
 * logs a wait message and retries in longer rounds. It returns an ExecutionPlanLockReleaser in
 * both outcomes. Callers check LockAcquisitionCancelled and dispose the releaser, usually with a
 * using block. Dispose releases the semaphore only when it was acquired, so each successful Enter
 * is matched by one Release.
 */
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public class ExecutionPlanLock
    {
        /// <summary>
        /// The first attempt waits 3 seconds before anything is written to the task log. Each later
        /// attempt waits 10 seconds, which is also how often the wait message repeats.
        /// </summary>
        private static readonly TimeSpan DefaultInitialAcquisitionAttemptTimeout = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan DefaultWaitBetweenAcquisitionAttempts = TimeSpan.FromSeconds(10);
        private static readonly ILogger DefaultLogger = Log.Logger.ForContext("SourceContext", typeof(ExecutionPlanLock).FullName);
        
        /// <summary>
        /// Call ExecutionPlanLock.Enter(...) with a using block, around the code you need to protect.
        /// If the lock can't be acquired immediately, it will log to the taskLog, and retry until it can get the lock.
        /// </summary>
        public static async Task<ExecutionPlanLockReleaser> Enter(
            ExecutionPlan.SyncRoot syncRoot,
            string waitMessage,
            ITaskLog taskLog,
            IExecutionCancellation executionCancellation)
        {
            return await Enter(
                syncRoot,
                waitMessage,
                taskLog,
                DefaultLogger,
                DefaultInitialAcquisitionAttemptTimeout,
                DefaultWaitBetweenAcquisitionAttempts,
                executionCancellation);
        }

        public static async Task<ExecutionPlanLockReleaser> Enter(
            ExecutionPlan.SyncRoot syncRoot,
            string waitMessage,
            ITaskLog taskLog,
            ILogger logger,
            TimeSpan initialAcquisitionAttemptTimeout,
            TimeSpan waitBetweenAcquisitionAttempts,
            IExecutionCancellation executionCancellation)
        {
            logger.Debug("Acquiring semaphore {SyncRoot}", syncRoot);

            // Cancellation is checked before any wait, so an execution that is already cancelling
            // never touches the semaphore.
            if (executionCancellation.IsCancellingForAnyReason())
            {
                return ExecutionPlanLockReleaser.AcquireLockCancelled(syncRoot, logger);
            }

            if (await TryAcquire(syncRoot, initialAcquisitionAttemptTimeout, executionCancellation, logger))
            {
                logger.Debug("Acquired semaphore {SyncRoot}", syncRoot);
                return ExecutionPlanLockReleaser.AcquiredLock(syncRoot, logger);
            }

            // A failed attempt may have been cut short by the cancellation token, so cancellation
            // is checked again before a wait message is logged.
            if (executionCancellation.IsCancellingForAnyReason())
            {
                return ExecutionPlanLockReleaser.AcquireLockCancelled(syncRoot, logger);
            }

            LogWaiting(syncRoot, waitMessage, taskLog, logger);
            // The loop ends only on acquisition or cancellation. With the defaults and a lock held
            // for 25 seconds, the 3-second attempt fails and the message is logged. The attempts
            // ending at 13 and 23 seconds also fail and log again. The fourth attempt acquires the
            // lock, so the message appears three times.
            while (true)
            {
                if (await TryAcquire(syncRoot, waitBetweenAcquisitionAttempts, executionCancellation, logger))
                {
                    return ExecutionPlanLockReleaser.AcquiredLock(syncRoot, logger);
                }

                if (executionCancellation.IsCancellingForAnyReason())
                {
                    return ExecutionPlanLockReleaser.AcquireLockCancelled(syncRoot, logger);
                }

                LogWaiting(syncRoot, waitMessage, taskLog, logger);
            }
        }
        
        static async Task<bool> TryAcquire(ExecutionPlan.SyncRoot syncRoot, TimeSpan timeout, IExecutionCancellation executionCancellation, ILogger logger)
        {
            try
            {
                // WaitAsync returns false on timeout and throws OperationCanceledException when
                // the token fires. Both cases end as false here.
                if (await syncRoot.SemaphoreSlim.WaitAsync(timeout, executionCancellation.OperationCancellationToken))
                {
                    logger.Debug("Acquired semaphore {SyncRoot}", syncRoot);
                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                logger.Debug("Semaphore acquisition cancelled for {SyncRoot}", syncRoot);
            }
            catch (Exception ex)
            {
                // Any other exception is logged as a warning and treated as a failed attempt, so
                // Enter keeps retrying.
                logger.Warning(ex, "Exception thrown while acquiring semaphore {SyncRoot}", syncRoot);
            }

            return false;
        }

        static void LogWaiting(ExecutionPlan.SyncRoot syncRoot, string waitMessage, ITaskLog taskLog, ILogger logger)
        {
            logger.Verbose("Semaphore {SyncRoot} in use, waiting. {Message}", syncRoot, waitMessage);

            // A blank message keeps the task log quiet while the wait is still traced to the
            // diagnostic logger.
            if (!string.IsNullOrWhiteSpace(waitMessage))
            {
                taskLog.Info(waitMessage);
            }
        }
    }
    
    /// <summary>
    /// Enter returns this type for both outcomes, so callers can always wrap the protected code in
    /// a using block.
    /// </summary>
    public class ExecutionPlanLockReleaser: IDisposable
    {
        private readonly ExecutionPlan.SyncRoot syncRoot;
        private readonly ILogger logger;

        public ExecutionPlanLockReleaser(ExecutionPlan.SyncRoot syncRoot, ILogger logger, bool lockAcquisitionCancelled)
        {
            this.syncRoot = syncRoot;
            this.logger = logger;
            LockAcquisitionCancelled = lockAcquisitionCancelled;
        }
        
        public bool LockAcquisitionCancelled { get; }

        public void Dispose()
        {
            if (LockAcquisitionCancelled)
            {
                // If the lock was not acquired we can't release it as we don't own it!
                return;
            }
            
            try
            {
                // A failure here is logged and not rethrown, so disposal doesn't throw from this
                // call.
                syncRoot.SemaphoreSlim.Release();
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "Exception thrown while releasing semaphore {SyncRoot}", syncRoot);
            }

            logger.Debug("Released semaphore {SyncRoot}", syncRoot);
        }

        public static ExecutionPlanLockReleaser AcquiredLock(ExecutionPlan.SyncRoot syncRoot, ILogger logger)
        {
            return new ExecutionPlanLockReleaser(syncRoot, logger, false);
        }
        
        public static ExecutionPlanLockReleaser AcquireLockCancelled(ExecutionPlan.SyncRoot syncRoot, ILogger logger)
        {
            return new ExecutionPlanLockReleaser(syncRoot, logger, true);
        }
    }
}
