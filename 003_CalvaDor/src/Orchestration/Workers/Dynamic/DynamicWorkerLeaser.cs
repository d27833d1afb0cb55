/*
 * Leases dynamic workers for a pool from an external leasing service and turns a ready lease into
 * an in-memory lease record and worker. Leasing loads the server's certificate thumbprint,
 * installation id and URL, then polls the service with one request id. Polling stops when the
 * service reports a ready worker, the timeout fires, the caller cancels or the optional attempt
 * limit runs out. Terminal failures are logged, reported back to the service and raised as
 * ControlledFailureException. One lazily built client serves leasing, discharge and failure
 * reports; Discharge retries and only logs a final failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Workers.MessageContracts;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Configuration.Server;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Diagnostics;
using Octopus.DynamicWorkers.Client;
using Octopus.DynamicWorkers.Client.Resources;
using Octopus.Shared.Util;
using Serilog;
using Polly;
using Octopus.Core.DynamicWorkerPool;
using Octopus.Core.Extensions;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Links;
using Octopus.Time;

namespace CalvaDor.Orchestration.Workers.Dynamic
{
    /// <summary>
    /// Implements IWorkerLeaser for a pool that supports dynamic workers; each instance is bound to
    /// one pool and that pool's worker type, both read in the constructor.
    /// </summary>
    public class DynamicWorkerLeaser : IWorkerLeaser, IDisposable
    {
        /// <summary>
        /// Builds a leaser bound to the given pool.
        /// </summary>
        public delegate DynamicWorkerLeaser Factory(ISupportDynamicWorkers workerPool);
        
        private readonly ILogger logger;
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        /// <summary>
        /// Created on first use, so a leaser that never leases, discharges or reports a failure
        /// never builds a client, and Dispose only releases one that exists.
        /// </summary>
        private readonly Lazy<IDynamicWorkersClient> workersClient;
        private readonly string workerType;
        /// <summary>
        /// Overall limit for one leasing run, defaulting to five minutes when none is given; it
        /// also caps every single wait in Wait.
        /// </summary>
        private readonly TimeSpan timeout;
        private readonly IClock clock;
        /// <summary>
        /// Optional cap on lease attempts; null means attempts continue until the timeout or the
        /// caller's cancellation ends the loop.
        /// </summary>
        private readonly int? maxAttempts;

        public DynamicWorkerLeaser(ISupportDynamicWorkers workerPool,
            IDynamicWorkerClientFactory dynamicWorkerClientFactory,
            ILogger logger,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IClock clock,
            TimeSpan? timeout = null,
            int? maxAttempts = null)
        {
            this.logger = logger;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.clock = clock;
            this.maxAttempts = maxAttempts;

            // The as cast yields null for a pool that is not a WorkerPool, and the lease-building
            // and logging members read Pool directly.
            Pool = workerPool as WorkerPool;
            workerType = workerPool.WorkerType;
            workersClient = new Lazy<IDynamicWorkersClient>(dynamicWorkerClientFactory.CreateDynamicWorkersClient);
            this.timeout = timeout ?? TimeSpan.FromMinutes(5);
        }
        
        /// <summary>
        /// Dynamic pools never hand out the built-in worker, so this reports false without any I/O.
        /// </summary>
        public Task<bool> WouldLeaseBuiltInWorker(CancellationToken ct)
        {
            return Task.FromResult(false);
        }

        public WorkerPool Pool { get; }

        /// <summary>
        /// Leases a ready worker, warns if its image is deprecated, builds the lease and worker
        /// from the final response, then logs success. Any leasing failure propagates before the
        /// warning or lease building runs, and the returned lease is not written to a store here.
        /// </summary>
        public async Task<(WorkerTaskLease lease, Worker worker)> TryLeaseWorker(string taskId, ILog taskLog, CancellationToken cancellationToken)
        {
            var leasingResult = await LeaseWorkerTillTimeout(taskId, taskLog, cancellationToken);
            LogDeprecatedWorkerImageWarningIfRequired(leasingResult.FinalLeasingResponse, taskLog);
            var (lease, worker) = await GetLeaseAndWorker(taskId, leasingResult.FinalLeasingResponse, cancellationToken);
            LogSuccessfulLease(leasingResult, taskLog);

            return (lease, worker);
        }

        /// <summary>
        /// Records an exclusive lease on a worker the task already holds, as the static pools do.
        /// </summary>
        public async Task<WorkerTaskLease> TakeExclusiveLease(Worker worker, string taskId, ILog taskLog, CancellationToken cancellationToken)
        {
            // Allocates an id and adds the lease within one unit of work named after this method;
            // auditing is switched off for the add, and the lease id comes from the store rather
            // than the leasing service.
            return await unitOfWorkExecutor.Execute<IDocumentStore<WorkerTaskLease, string>, WorkerTaskLease>(async (workerTaskLeaseDocumentStore, cts) =>
                {
                    var id = await workerTaskLeaseDocumentStore.AllocateId(cts);
                    var lease = new WorkerTaskLease(id, Pool.SpaceId)
                    {
                        Exclusive = true,
                        TaskId = taskId,
                        WorkerId = worker.Id,
                        PoolId = Pool.Id
                    };
                    await workerTaskLeaseDocumentStore.WithoutAuditing(null).Add(lease, cts);
                    taskLog.Verbose($"Took an exclusive lease (lease {lease.Id}) on dynamic worker {worker.Name}.");
                    return lease;
                },
                cancellationToken,
                nameof(TakeExclusiveLease));
        }

        /// <summary>
        /// Releases the lease with the leasing service, retrying any exception 30 times with delays
        /// growing one second per retry (1 s, 2 s, up to 30 s, about 465 s in all). When every
        /// retry fails, or cancellation stops the retries, the error is only logged, so callers
        /// never see a discharge failure.
        /// </summary>
        public async Task Discharge(string workerTaskLeaseId, string workerId, ILog taskLog, CancellationToken cancellationToken)
        {
            try
            {
                await Policy
                    .Handle<Exception>()
                    .WaitAndRetryAsync(30, (r) => TimeSpan.FromSeconds(r))
                    .ExecuteAsync(async (ct) =>
                    {
                        // The client call takes only the lease id; cancellation acts through Polly
                        // between attempts.
                        await workersClient.Value.Leases.Discharge(workerTaskLeaseId);
                    }, cancellationToken);

                taskLog.Verbose($"Successfully called release for dynamic pool lease {workerTaskLeaseId} which leased {workerId}");
            }
            catch (Exception ex)
            {
                taskLog.Verbose($"Discharging lease {workerTaskLeaseId} for dynamic worker {workerId} failed: {ex.Message}.");
                logger.Error(ex, "Exception discharging lease {LeaseId} for dynamic worker {WorkerId}", workerTaskLeaseId, workerId);
            }
        }

        /// <summary>
        /// Checking IsValueCreated avoids building a client only to dispose it.
        /// </summary>
        public void Dispose()
        {
            if (workersClient.IsValueCreated)
                workersClient.Value.Dispose();
        }

        /// <summary>
        /// Reads the certificate thumbprint in one unit of work, then the installation id and
        /// server URI in a second; the thumbprint goes into every lease request and the other two
        /// into log context.
        /// </summary>
        async Task<ServerInformation> LoadServerInformation(CancellationToken cancellationToken)
        {
            var thumbprint = await unitOfWorkExecutor.Execute<IDocumentStore<CertificateConfiguration, string>, string>(async (certificateConfigurationDocumentStore, ct) =>
            {
                var certificateConfiguration = await certificateConfigurationDocumentStore.GetAsync(CertificateConfiguration.GlobalId, ct);
                return certificateConfiguration.Thumbprint;
            }, cancellationToken);

            var (serverInstallationId, serverUrl) = await unitOfWorkExecutor.Execute<IDocumentStore<UpgradeAvailability, string>, IDocumentStore<ServerConfiguration, string>, (Guid, string)>(async (upgradeAvailabilityDocumentStore, serverConfigurationDocumentStore, ct) =>
            {
                var upgradeAvailability = await upgradeAvailabilityDocumentStore.GetAsync(UpgradeAvailability.SingletonId, ct);
                var serverConfiguration = await serverConfigurationDocumentStore.GetAsync(ServerConfiguration.SingletonId, ct);

                return (upgradeAvailability.InstallationId, serverConfiguration.ServerUri);
            }, cancellationToken);

            return new ServerInformation(thumbprint, serverInstallationId, serverUrl);
        }

        /// <summary>
        /// Generates a list of 10 increasing retry delays with some random jitter
        /// </summary>
        private static List<TimeSpan> GetRetryDelays()
        {
            var random = new Random();

            // Generates random values 20% shorter or longer
            TimeSpan AddSomeJitter(TimeSpan time)
            {
                // Random.Next excludes its upper bound, so the jitter lies in whole milliseconds
                // within [-20%, +20%) of the delay.
                return time.Add(TimeSpan.FromMilliseconds(random.Next(Convert.ToInt32(Math.Floor(time.TotalMilliseconds * -0.2)), Convert.ToInt32(Math.Floor(time.TotalMilliseconds * 0.2)))));
            }

            var retryDelay = TimeSpan.FromSeconds(4);
            var retryDelays = new List<TimeSpan>();

            for (var i = 1; i <= 10; i++)
            {
                retryDelays.Add(AddSomeJitter(retryDelay * i));
            }

            return retryDelays;
        }

        /// <summary>
        /// Polls the leasing service until it returns a successful, ready lease. After each round
        /// trip the loop either returns, waits the server-suggested RetryInMs, or, on an unexpected
        /// exception, waits the next entry of the jittered delay list. Caller cancellation is
        /// rethrown as is; a timeout or a rejected request is logged, reported to the service and
        /// raised as ControlledFailureException.
        /// </summary>
        async Task<LeasingResult> LeaseWorkerTillTimeout(string taskId, ILog taskLog, CancellationToken cancellationToken)
        {
            taskLog.Info($"Leasing {workerType} dynamic worker...");

            // One request id is reused by every attempt of this run and also appears in failure
            // reports and logs; the GUID suffix gives each run for the same task its own id.
            var requestId = $"{taskId}-{Guid.NewGuid()}";
            var serverInformation = await LoadServerInformation(cancellationToken);

            var result = new LeasingResult(requestId, workerType, serverInformation);

            var retryDelays = GetRetryDelays();

            var stopwatch = Stopwatch.StartNew();
            // Linking the caller's token with the timeout lets either cancel waits and end the
            // loop, while keeping the timeout source separate lets the catch filters tell the two
            // apart.
            using var timeoutCancellationTokenSource = new CancellationTokenSource(timeout);
            using var combinedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCancellationTokenSource.Token);
            var combinedCancellationToken = combinedCancellationTokenSource.Token;

            // Kept so the timeout message can include the cause of the last failed contact with
            // the service.
            Exception? leasingExceptionFromPreviousAttempt = null;
            // Forces creation of the shared client once; it is reused for every attempt.
            var dynamicWorkersClient = workersClient.Value;
            
            while (ShouldKeepLeasing())
            {
                try
                {
                    // Checked before and after the call because the lease request takes no token;
                    // a cancellation during the call is noticed only once it returns.
                    combinedCancellationToken.ThrowIfCancellationRequested();

                    // Counted before the call, so an attempt that throws still counts toward
                    // maxAttempts and selects the retry delay.
                    result.NumberOfLeasesAttempted++;

                    var leaseRequest = new LeaseRequest(requestId, serverInformation.CertificateThumbprint, null, workerType);

                    result.FinalLeasingResponse = await dynamicWorkersClient.Leases.Lease(leaseRequest).ConfigureAwait(false);

                    combinedCancellationToken.ThrowIfCancellationRequested();

                    // A null response or one without Success is a rejection; throwing
                    // ControlledFailureException routes it to the terminating handler instead of
                    // the retry branch.
                    if (!result.IsFinalLeasingValid)
                    {
                        throw new ControlledFailureException($"Dynamic Worker leasing service rejected request. {GetFailureReason(result)}");
                    }

                    // A ready worker ends the run; the stopwatch is stopped so the success log
                    // carries the time spent.
                    if (result.FinalLeasingResponse!.LeaseResult.IsWorkerReady)
                    {
                        stopwatch.Stop();
                        result.TimeElapsed = stopwatch.Elapsed;
                        return result;
                    }

                    taskLog.Info($"Worker not ready, trying again in {(result.FinalLeasingResponse!.LeaseResult.RetryInMs / 1000):n0} seconds");

                    // Wait returns quietly when the token fires, so a timeout is raised by the
                    // token check at the top of the next pass, unless the attempt limit ends the
                    // loop first.
                    await Wait(combinedCancellationToken, TimeSpan.FromMilliseconds(result.FinalLeasingResponse!.LeaseResult.RetryInMs));
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // The task itself is being cancelled. Let's get out of here.
                    throw;
                }
                catch (OperationCanceledException) when (timeoutCancellationTokenSource.IsCancellationRequested)
                {
                    // Reached only when the timeout fired and the caller did not cancel, because
                    // the filter above handles caller cancellation first; e.g. five minutes of
                    // not-ready responses ends here.
                    var failureReason = "Leasing timeout. " + GetFailureReason(result, leasingExceptionFromPreviousAttempt);
                    HandleKnownTerminatingError(result, stopwatch, failureReason, leasingExceptionFromPreviousAttempt);
                    throw new ControlledFailureException(failureReason, leasingExceptionFromPreviousAttempt);
                }
                catch (ControlledFailureException ex)
                {
                    // Rejections raised inside the loop arrive here; they are logged and reported,
                    // then rethrown unchanged.
                    HandleKnownTerminatingError(result, stopwatch, ex.Message, ex);
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other error, such as a failed network call, is treated as transient and
                    // retried.
                    leasingExceptionFromPreviousAttempt = ex;
                    taskLog.Verbose("Failed to contact Dynamic Worker leasing service (" + ex.UnpackFromContainers().GetBaseException() + "), retrying...");
                    // The delay index follows the attempt count and is clamped to the last entry:
                    // attempt 1 waits about 4 s, and attempt 12 reuses the tenth, about 40 s.
                    await Wait(combinedCancellationToken, retryDelays[Math.Min(result.NumberOfLeasesAttempted - 1, retryDelays.Count - 1)]);
                }
            }
            
            // Reached only when maxAttempts is set and used up; this plain Exception is thrown
            // outside the try, so it skips the failure logging and reporting done for timeouts and
            // rejections.
            throw new Exception($"Failed to lease worker after a maximum of {maxAttempts} attempts");
            
            // Checked before every attempt; with maxAttempts 3, attempts 1 to 3 run and the loop
            // stops once the count reaches 3.
            bool ShouldKeepLeasing()
            {
                if (maxAttempts.HasValue)
                    return result.NumberOfLeasesAttempted < maxAttempts.Value;

                // No limit on attempts - rely on the timeout cancellation token to stop us
                return true;
            }
        }

        /// <summary>
        /// Elapsed time must be recorded before logging and reporting, since both read TimeElapsed
        /// from the result.
        /// </summary>
        private void HandleKnownTerminatingError(LeasingResult result, Stopwatch stopwatch, string failureReason, Exception failureException)
        {
            stopwatch.Stop();
            result.TimeElapsed = stopwatch.Elapsed;
            LogFailedLease(result, failureReason, failureException);
            NotifyFailedLease(result, failureReason);
        }

        /// <summary>
        /// Each wait is capped at the full timeout, e.g. a server asking for 10 minutes under a
        /// 5-minute timeout waits 5 minutes. Cancellation ends the wait without throwing; the
        /// caller's next token check decides what happens.
        /// </summary>
        private async Task Wait(CancellationToken cancellationToken, TimeSpan delay)
        {
            var timeDelay = timeout > delay ? delay : timeout;
            try
            {
                await Task.Delay(timeDelay, cancellationToken);
            }
            catch (TaskCanceledException)
            {
            }
        }

        /// <summary>
        /// Only warns; leasing proceeds with a deprecated image, and the date is left out of the
        /// text when the service sends none.
        /// </summary>
        private void LogDeprecatedWorkerImageWarningIfRequired(LeasingResponse response, ILog taskLog)
        {
            if (response.LeaseResult.IsDeprecated)
            {
                taskLog.Warn(
                    $"The `{workerType}` worker image in the " +
                    $"`{Pool.Name}` pool is being deprecated and it will be removed on " +
                    $"{response.LeaseResult.EndOfLifeDate?.NormalFormatDateWithoutTimeZone()} UTC. " +
                    $"Please refer to the [Dynamic Worker documentation]({OctoLink.Create("DeprecatedWorkerImages")}) to ensure your Deployments are not impacted by this change.");
            }
        }

        /// <summary>
        /// Builds an in-memory worker that reaches the leased machine as a listening Tentacle over
        /// HTTPS, using the thumbprint the service returned. Id and name both derive from the
        /// service's worker id; only the slug needs the store, derived within the pool's space.
        /// </summary>
        async Task<DynamicWorker> GetWorker(LeasingResponse leaseResponse, CancellationToken cancellationToken)
        {
            var uriBuilder = GetWorkerUri(leaseResponse);

            var endpoint = new ListeningTentacleEndpoint(uriBuilder.Uri, leaseResponse.LeaseResult.WorkerThumbprint);
            // For a service worker id abc, the id is built from Workers-abc via ToWorkerId and the
            // name becomes DynamicWorker abc.
            var workerId = $"Workers-{leaseResponse.LeaseResult.WorkerId}".ToWorkerId();
            var workerName = $"DynamicWorker {leaseResponse.LeaseResult.WorkerId}";

            var slug = await unitOfWorkExecutor.Execute<ISlugProvider<Worker, string>, string>(async (slugProvider, ct) =>
            {
                return await slugProvider.DeriveSlugFromName(workerName, SlugScoping.ForSpace<Worker>(Pool.SpaceId), ct);
            }, cancellationToken);

            var worker = new DynamicWorker(Pool.SpaceId, workerId, workerName, slug, endpoint, false);

            return worker;
        }

        /// <summary>
        /// Only host and port come from the response; the scheme is HTTPS and no path is set.
        /// </summary>
        static UriBuilder GetWorkerUri(LeasingResponse leaseResponse)
        {
            return new UriBuilder
            {
                Scheme = Uri.UriSchemeHttps,
                Host = leaseResponse.LeaseResult.HostName,
                Port = leaseResponse.LeaseResult.Port
            };
        }

        /// <summary>
        /// The lease takes the leasing service's lease id rather than a store-allocated one as in
        /// TakeExclusiveLease, is marked non-exclusive and is stamped with the local clock time.
        /// </summary>
        async Task<(WorkerTaskLease lease, DynamicWorker worker)> GetLeaseAndWorker(string taskId, LeasingResponse response, CancellationToken cancellationToken)
        {
            var worker = await GetWorker(response, cancellationToken);
            var lease = new WorkerTaskLease(response.LeaseResult.LeaseId, Pool.SpaceId)
            {
                Name = response.LeaseResult.WorkerId,
                Exclusive = false,
                TaskId = taskId,
                WorkerId = worker.Id,
                PoolId = Pool.Id,
                TakenAt = clock.GetLocalTime().DateTime
            };
            return (lease, worker);
        }

        /// <summary>
        /// Writes a short message to the task log and a structured entry with the full leasing
        /// context to the server log.
        /// </summary>
        void LogSuccessfulLease(LeasingResult result, ILog taskLog)
        {
            taskLog.Info($"Obtained {workerType} worker lease successfully.");
            taskLog.Verbose($"Leased worker {result.FinalLeasingResponse?.LeaseResult?.WorkerId} from pool {Pool.Name} (lease {result.FinalLeasingResponse?.LeaseResult?.LeaseId}).");

            ProvideLeasingContext(logger, new LogDetails(result))
                .Information("Successfully leased a dynamic worker");
        }

        /// <summary>
        /// Reports the failure by blocking on the client call; any error from the report is
        /// swallowed so the original failure remains the one thrown.
        /// </summary>
        void NotifyFailedLease(LeasingResult result, string? failureReason)
        {
            try
            {
                var failedRequest = new LeaseFailedRequest(
                    result.RequestId,
                    leaseId: result.FinalLeasingResponse?.LeaseResult?.LeaseId,
                    image: result.WorkerTypeId)
                {
                    LastStatus = result.FinalLeasingResponse?.LeaseResult?.WorkerState,
                    PollAttempts = result.NumberOfLeasesAttempted,
                    TimeWaited = result.TimeElapsed,
                    Reason = failureReason
                };
                workersClient.Value.Leases.LeaseFailed(failedRequest).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch
            {
                // Ignore the failure to report the leasing failure, since we are already handling the previous error
            }
        }

        private void LogFailedLease(LeasingResult result, string failureReason, Exception failureException)
        {
            var logDetails = new LogDetails(result, failureReason, failureException);
            ProvideLeasingContext(logger, logDetails)
                .Error("Failed to lease a dynamic worker");
        }

        /// <summary>
        /// Attaches every LogDetails value as a structured property keyed by its member name, so
        /// entries for successes and failures share the same property names.
        /// </summary>
        private static ILogger ProvideLeasingContext(ILogger logger, LogDetails logDetails)
        {
            return logger
                .ForContext(nameof(LogDetails.Exception), logDetails.Exception)
                .ForContext(nameof(LogDetails.Reason), logDetails.Reason)
                .ForContext(nameof(LogDetails.Time), logDetails.Time)
                .ForContext(nameof(LogDetails.LeaseId), logDetails.LeaseId)
                .ForContext(nameof(LogDetails.RequestId), logDetails.RequestId)
                .ForContext(nameof(LogDetails.ServerUrl), logDetails.ServerUrl)
                .ForContext(nameof(LogDetails.WorkerId), logDetails.WorkerId)
                .ForContext(nameof(LogDetails.WorkerState), logDetails.WorkerState)
                .ForContext(nameof(LogDetails.ServerInstallationId), logDetails.ServerInstallationId)
                .ForContext(nameof(LogDetails.WorkerTypeId), logDetails.WorkerTypeId)
                .ForContext(nameof(LogDetails.NumberOfLeasesAttempted), logDetails.NumberOfLeasesAttempted);
        }

        /// <summary>
        /// This method tries to get as much information out of the Leasing result and exception
        /// to provide a helpful error message to the user. It does not know anything about octopus.
        /// It only understands Dynamic Workers.
        /// </summary>
        private static string GetFailureReason(LeasingResult result, Exception? exception = null)
        {
            // Parts combine in fixed order: e.g. a valid but not-ready response plus an exception
            // with message X gives "Dynamic worker did not become available. Error message: X.";
            // with nothing known the result is "Unknown error.".
            var message = string.Empty;
            // Only a successful response whose worker is still not ready counts as not becoming
            // available; a rejection leaves this part empty.
            if (result.IsFinalLeasingValid && result.FinalLeasingResponse?.LeaseResult?.IsWorkerReady == false)
            {
                message = "Dynamic worker did not become available.";
            }

            var exceptionMessage = exception?.UnpackFromContainers().GetBaseException().Message;
            var returnedLeasingMessage = result.FinalLeasingResponse?.Error?.Message;

            var fullMessage = message;

            if (!string.IsNullOrEmpty(returnedLeasingMessage))
            {
                fullMessage += $" Leasing API message: {returnedLeasingMessage}.";
            }

            if (!string.IsNullOrEmpty(exceptionMessage))
            {
                fullMessage += $" Error message: {exceptionMessage}.";
            }

            // Removes the leading space left when the first part is empty.
            fullMessage = fullMessage.Trim();

            return !string.IsNullOrEmpty(fullMessage) ? fullMessage : "Unknown error.";
        }

        /// <summary>
        /// Server details loaded once per leasing run and shared by the lease requests and log
        /// context.
        /// </summary>
        class ServerInformation(string certificateThumbprint, Guid serverInstallationId, string serverUrl)
        {
            public string CertificateThumbprint { get; } = certificateThumbprint;
            public Guid ServerInstallationId { get; } = serverInstallationId;
            public string ServerUrl { get; } = serverUrl;
        }

        /// <summary>
        /// Flattens a leasing result plus an optional failure reason and exception into plain
        /// values for structured logging; the exception is kept as its full string.
        /// </summary>
        private class LogDetails
        {
            public LogDetails(LeasingResult result, string? failureReason = null, Exception? failureException = null)
            {
                RequestId = result.RequestId;
                WorkerTypeId = result.WorkerTypeId;
                NumberOfLeasesAttempted = result.NumberOfLeasesAttempted;
                Time = result.TimeElapsed;
                LeaseId = result.FinalLeasingResponse?.LeaseResult?.LeaseId;
                WorkerId = result.FinalLeasingResponse?.LeaseResult?.WorkerId;
                WorkerState = result.FinalLeasingResponse?.LeaseResult?.WorkerState;
                Reason = failureReason;
                Exception = failureException?.ToString();
                ServerInstallationId = result.ServerInformation.ServerInstallationId;
                ServerUrl = result.ServerInformation.ServerUrl;
            }

            public string ServerUrl { get; set; }
            public Guid ServerInstallationId { get; set; }
            public string? Exception { get; set; }
            public string? Reason { get; set; }
            public string? WorkerState { get; set; }
            public string? WorkerId { get; set; }
            public string? LeaseId { get; set; }
            public int NumberOfLeasesAttempted { get; set; }
            public string WorkerTypeId { get; set; }
            public string RequestId { get; set; }
            public TimeSpan Time { get; set; }
        }

        /// <summary>
        /// Mutable state for one leasing run, updated by the loop and read by failure handling,
        /// logging and reporting.
        /// </summary>
        class LeasingResult
        {
            public LeasingResult(string requestId, string workerTypeId, ServerInformation serverInformation)
            {
                RequestId = requestId;
                WorkerTypeId = workerTypeId;
                ServerInformation = serverInformation;
                NumberOfLeasesAttempted = 0;
            }

            public string RequestId { get; }
            public string WorkerTypeId { get; }
            public ServerInformation ServerInformation { get; }
            public int NumberOfLeasesAttempted { get; set; }
            public TimeSpan TimeElapsed { get; set; }
            /// <summary>
            /// Holds only the latest response; an attempt that throws leaves the previous one in
            /// place.
            /// </summary>
            public LeasingResponse? FinalLeasingResponse { get; set; }

            public bool IsFinalLeasingValid => FinalLeasingResponse != null && FinalLeasingResponse.Success;
        }
    }
}
