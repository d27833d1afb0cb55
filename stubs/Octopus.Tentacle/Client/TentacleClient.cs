// Stand-in for the agent's client library (outside code that no registry here serves): written from this program's calls.
// An agent is a machine this server commands and is not rebuilt here. This client speaks the agent's contracts
// through the remote-call runtime it is given, and that runtime's stand-in opens no connection to an agent: a
// call to a listening agent fails there at once as unreachable (and is retried as an interrupted call would be),
// while a call to a polling agent waits in the runtime's queue until something in this process answers it or it
// times out as an offline agent's would. The client itself does the real work around the calls: it asks the
// agent which services it hosts, falls back to the first script service for old agents, follows a script to its
// end with the backoff strategy, retries calls interrupted on the way, and reports metrics to the observer.
using System.Diagnostics;
using Halibut;
using Halibut.Diagnostics;
using Halibut.ServiceModel;
using Halibut.Util;
using Octopus.Tentacle.Client.EventDriven;
using Octopus.Tentacle.Client.Scripts;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Contracts;
using Octopus.Tentacle.Contracts.Capabilities;
using Octopus.Tentacle.Contracts.KubernetesScriptServiceV1;
using Octopus.Tentacle.Contracts.Legacy;
using Octopus.Tentacle.Contracts.Logging;
using Octopus.Tentacle.Contracts.Observability;
using Octopus.Tentacle.Contracts.Observability.ClientServiceWrappers;
using Octopus.Tentacle.Contracts.ScriptServiceV2;

namespace Octopus.Tentacle.Client
{
    /// <summary>What callers holding a client for one agent may ask of it.</summary>
    public interface ITentacleClient : IDisposable
    {
        Task<ScriptExecutionResult> ExecuteScript(ExecuteScriptCommand executeScriptCommand,
            Action<ScriptStatus> onScriptStatusResponseReceived,
            Func<CancellationToken, Task> onScriptCompleted,
            ITentacleClientTaskLog logger,
            CancellationToken scriptExecutionCancellationToken);

        Task<ScriptOperationExecutionResult> StartScript(ExecuteScriptCommand command, StartScriptIsBeingReAttempted startScriptIsBeingReAttempted, ITentacleClientTaskLog logger, CancellationToken cancellationToken);
        Task<ScriptOperationExecutionResult> GetStatus(CommandContext commandContext, ITentacleClientTaskLog logger, CancellationToken cancellationToken);
        Task<ScriptOperationExecutionResult> CancelScript(CommandContext commandContext, ITentacleClientTaskLog logger);
        Task<ScriptStatus?> CompleteScript(CommandContext commandContext, ITentacleClientTaskLog logger, CancellationToken cancellationToken);
        Task<UploadResult> UploadFile(string fileName, string path, DataStream package, ITentacleClientTaskLog logger, CancellationToken cancellationToken);
        Task<DataStream?> DownloadFile(string remotePath, ITentacleClientTaskLog logger, CancellationToken cancellationToken);
    }

    public class TentacleClient : ITentacleClient
    {
        static readonly TimeSpan DelayBetweenAttempts = TimeSpan.FromSeconds(1);

        readonly ServiceEndPoint serviceEndPoint;
        readonly IHalibutRuntime halibut;
        readonly IScriptObserverBackoffStrategy scriptObserverBackOffStrategy;
        readonly ITentacleClientObserver observer;
        readonly TentacleClientOptions options;
        readonly IAsyncClientScriptService scriptServiceV1;
        readonly IAsyncClientScriptServiceV2 scriptServiceV2;
        readonly IAsyncClientKubernetesScriptServiceV1 kubernetesScriptServiceV1;
        readonly IAsyncClientCapabilitiesServiceV2 capabilitiesServiceV2;
        readonly IAsyncClientFileTransferService fileTransferService;
        IReadOnlyList<string>? capabilities;

        public TentacleClient(ServiceEndPoint serviceEndPoint,
            IHalibutRuntime halibut,
            IScriptObserverBackoffStrategy scriptObserverBackOffStrategy,
            ITentacleClientObserver tentacleClientObserver,
            TentacleClientOptions clientOptions)
        {
            this.serviceEndPoint = serviceEndPoint;
            this.halibut = halibut;
            this.scriptObserverBackOffStrategy = scriptObserverBackOffStrategy ?? new DefaultScriptObserverBackoffStrategy();
            observer = tentacleClientObserver ?? new NoObserver();
            options = clientOptions ?? new TentacleClientOptions(new Retries.RpcRetrySettings(false, TimeSpan.Zero));

            scriptServiceV1 = halibut.CreateAsyncClient<IScriptService, IAsyncClientScriptService>(serviceEndPoint);
            scriptServiceV2 = halibut.CreateAsyncClient<IScriptServiceV2, IAsyncClientScriptServiceV2>(serviceEndPoint);
            kubernetesScriptServiceV1 = halibut.CreateAsyncClient<IKubernetesScriptServiceV1, IAsyncClientKubernetesScriptServiceV1>(serviceEndPoint);
            capabilitiesServiceV2 = halibut.CreateAsyncClient<ICapabilitiesServiceV2, IAsyncClientCapabilitiesServiceV2>(serviceEndPoint);
            fileTransferService = halibut.CreateAsyncClient<IFileTransferService, IAsyncClientFileTransferService>(serviceEndPoint);
        }

        /// <summary>
        /// From now on this runtime's "service not found" answers are remembered per agent and service, so a
        /// client of an old agent goes to the older service without asking again.
        /// </summary>
        public static void CacheServiceWasNotFoundResponseMessages(IHalibutRuntime runtime)
        {
            ServiceNotFoundCache.Register(runtime);
        }

        public async Task<ScriptExecutionResult> ExecuteScript(ExecuteScriptCommand executeScriptCommand,
            Action<ScriptStatus> onScriptStatusResponseReceived,
            Func<CancellationToken, Task> onScriptCompleted,
            ITentacleClientTaskLog logger,
            CancellationToken scriptExecutionCancellationToken)
        {
            var recorder = new RpcCallRecorder(observer, logger);
            Exception? failure = null;
            try
            {
                var started = await Start(executeScriptCommand, StartScriptIsBeingReAttempted.No, logger, recorder, scriptExecutionCancellationToken);
                onScriptStatusResponseReceived(started.ScriptStatus);
                var context = started.ContextForNextCommand;
                var status = started.ScriptStatus;

                var iteration = 0;
                while (status.State != ProcessState.Complete)
                {
                    // once cancellation is asked for, each further check asks the agent to stop the script
                    if (!scriptExecutionCancellationToken.IsCancellationRequested)
                        await DelayWithoutException.Delay(scriptObserverBackOffStrategy.GetBackoff(iteration++), scriptExecutionCancellationToken);

                    var next = scriptExecutionCancellationToken.IsCancellationRequested
                        ? await Cancel(context, logger, recorder)
                        : await Status(context, logger, recorder, scriptExecutionCancellationToken);
                    context = next.ContextForNextCommand;
                    status = next.ScriptStatus;
                    onScriptStatusResponseReceived(status);
                }

                // artifacts are collected before the script is completed, which lets the agent clear its workspace
                await onScriptCompleted(scriptExecutionCancellationToken);

                var completed = await Complete(context, logger, recorder, CancellationToken.None);
                if (completed != null && completed.Logs.Count > 0) onScriptStatusResponseReceived(completed);

                return new ScriptExecutionResult(status.State, status.ExitCode ?? completed?.ExitCode ?? -1);
            }
            catch (Exception ex)
            {
                failure = ex;
                throw;
            }
            finally
            {
                observer.ExecuteScriptCompleted(recorder.Finish(failure, scriptExecutionCancellationToken.IsCancellationRequested), logger);
            }
        }

        public Task<ScriptOperationExecutionResult> StartScript(ExecuteScriptCommand command, StartScriptIsBeingReAttempted startScriptIsBeingReAttempted, ITentacleClientTaskLog logger, CancellationToken cancellationToken)
            => Start(command, startScriptIsBeingReAttempted, logger, new RpcCallRecorder(observer, logger), cancellationToken);

        public Task<ScriptOperationExecutionResult> GetStatus(CommandContext commandContext, ITentacleClientTaskLog logger, CancellationToken cancellationToken)
            => Status(commandContext, logger, new RpcCallRecorder(observer, logger), cancellationToken);

        public Task<ScriptOperationExecutionResult> CancelScript(CommandContext commandContext, ITentacleClientTaskLog logger)
            => Cancel(commandContext, logger, new RpcCallRecorder(observer, logger));

        public Task<ScriptStatus?> CompleteScript(CommandContext commandContext, ITentacleClientTaskLog logger, CancellationToken cancellationToken)
            => Complete(commandContext, logger, new RpcCallRecorder(observer, logger), cancellationToken);

        public async Task<UploadResult> UploadFile(string fileName, string path, DataStream package, ITentacleClientTaskLog logger, CancellationToken cancellationToken)
        {
            var recorder = new RpcCallRecorder(observer, logger);
            Exception? failure = null;
            try
            {
                logger.Info($"Beginning streaming transfer of {fileName} to {path}");
                var result = await Call(recorder, logger, nameof(IFileTransferService), nameof(IFileTransferService.UploadFile), true,
                    o => fileTransferService.UploadFileAsync(path, package, o), cancellationToken);
                logger.Info("Stream transfer complete");
                return result;
            }
            catch (Exception ex)
            {
                failure = ex;
                throw;
            }
            finally
            {
                observer.UploadFileCompleted(recorder.Finish(failure, cancellationToken.IsCancellationRequested), logger);
            }
        }

        public async Task<DataStream?> DownloadFile(string remotePath, ITentacleClientTaskLog logger, CancellationToken cancellationToken)
        {
            var recorder = new RpcCallRecorder(observer, logger);
            Exception? failure = null;
            try
            {
                return await Call(recorder, logger, nameof(IFileTransferService), nameof(IFileTransferService.DownloadFile), true,
                    o => fileTransferService.DownloadFileAsync(remotePath, o), cancellationToken);
            }
            catch (Exception ex)
            {
                failure = ex;
                throw;
            }
            finally
            {
                observer.DownloadFileCompleted(recorder.Finish(failure, cancellationToken.IsCancellationRequested), logger);
            }
        }

        async Task<ScriptOperationExecutionResult> Start(ExecuteScriptCommand command, StartScriptIsBeingReAttempted reAttempted, ITentacleClientTaskLog logger, RpcCallRecorder recorder, CancellationToken cancellationToken)
        {
            // a start carrying what must not be sent twice is tried once
            var retry = reAttempted == StartScriptIsBeingReAttempted.Yes;
            var supported = await Capabilities(logger, recorder, cancellationToken);
            var isolation = command.IsolationConfiguration;
            TimeSpan? mutexTimeout = isolation.MutexTimeout == Timeout.InfiniteTimeSpan ? null : isolation.MutexTimeout;

            if (command is ExecuteKubernetesScriptCommand kubernetes)
            {
                if (!supported.Contains(nameof(IKubernetesScriptServiceV1)))
                    throw new InvalidOperationException($"The agent at {serviceEndPoint.BaseUri} does not host the Kubernetes script service, so it cannot run this script.");
                var image = kubernetes.ImageConfiguration;
                var start = new StartKubernetesScriptCommandV1(command.ScriptTicket, command.TaskId, command.ScriptBody, command.Arguments, isolation.IsolationLevel, mutexTimeout, isolation.MutexName,
                    image == null ? null : new PodImageConfigurationV1(image.Image, image.FeedUrl, image.FeedUsername, image.FeedPassword),
                    kubernetes.ScriptPodServiceAccountName, kubernetes.ScriptPodPlatform, kubernetes.IsRawScript, kubernetes.AuthContext, command.Scripts, command.Files.ToArray());
                var response = await Call(recorder, logger, nameof(IKubernetesScriptServiceV1), nameof(IKubernetesScriptServiceV1.StartScript), retry,
                    o => kubernetesScriptServiceV1.StartScriptAsync(start, o), cancellationToken);
                return Result(response, ScriptServiceVersion.KubernetesScriptServiceVersion1);
            }

            if (supported.Contains(nameof(IScriptServiceV2)))
            {
                var wait = (command as ExecuteShellScriptCommand)?.DurationToWaitForScriptToFinish;
                var start = new StartScriptCommandV2(command.ScriptBody, isolation.IsolationLevel, mutexTimeout, isolation.MutexName, command.Arguments, command.TaskId,
                    command.ScriptTicket, wait, command.Scripts, command.Files.ToArray());
                var response = await Call(recorder, logger, nameof(IScriptServiceV2), nameof(IScriptServiceV2.StartScript), retry,
                    o => scriptServiceV2.StartScriptAsync(start, o), cancellationToken);
                return Result(response, ScriptServiceVersion.ScriptServiceVersion2);
            }

            // an old agent names the ticket itself and runs only the main body
            if (command.Scripts.Count > 0)
                logger.Warn($"The agent at {serviceEndPoint.BaseUri} only hosts the first script service, which runs the main script body alone: {command.Scripts.Count} additional script(s) are not sent.");
            var legacy = new StartScriptCommand(command.ScriptBody, isolation.IsolationLevel, mutexTimeout, isolation.MutexName, command.Arguments, command.TaskId, command.Files.ToArray());
            var ticket = await Call(recorder, logger, nameof(IScriptService), nameof(IScriptService.StartScript), false,
                o => scriptServiceV1.StartScriptAsync(legacy, o), cancellationToken);
            return new ScriptOperationExecutionResult(new ScriptStatus(ProcessState.Pending, null, new List<ProcessOutput>()),
                new CommandContext(ticket, 0, ScriptServiceVersion.ScriptServiceVersion1));
        }

        async Task<ScriptOperationExecutionResult> Status(CommandContext context, ITentacleClientTaskLog logger, RpcCallRecorder recorder, CancellationToken cancellationToken)
        {
            switch (context.ScripServiceVersionUsed)
            {
                case ScriptServiceVersion.ScriptServiceVersion1:
                    var v1 = await Call(recorder, logger, nameof(IScriptService), nameof(IScriptService.GetStatus), true,
                        o => scriptServiceV1.GetStatusAsync(new ScriptStatusRequest(context.ScriptTicket, context.NextLogSequence), o), cancellationToken);
                    return Result(v1);
                case ScriptServiceVersion.KubernetesScriptServiceVersion1:
                    var k8s = await Call(recorder, logger, nameof(IKubernetesScriptServiceV1), nameof(IKubernetesScriptServiceV1.GetStatus), true,
                        o => kubernetesScriptServiceV1.GetStatusAsync(new ScriptStatusRequestV2(context.ScriptTicket, context.NextLogSequence), o), cancellationToken);
                    return Result(k8s, context.ScripServiceVersionUsed);
                default:
                    var v2 = await Call(recorder, logger, nameof(IScriptServiceV2), nameof(IScriptServiceV2.GetStatus), true,
                        o => scriptServiceV2.GetStatusAsync(new ScriptStatusRequestV2(context.ScriptTicket, context.NextLogSequence), o), cancellationToken);
                    return Result(v2, context.ScripServiceVersionUsed);
            }
        }

        /// <summary>A cancel is not itself cancellable: it is what a cancelled caller sends.</summary>
        async Task<ScriptOperationExecutionResult> Cancel(CommandContext context, ITentacleClientTaskLog logger, RpcCallRecorder recorder)
        {
            switch (context.ScripServiceVersionUsed)
            {
                case ScriptServiceVersion.ScriptServiceVersion1:
                    var v1 = await Call(recorder, logger, nameof(IScriptService), nameof(IScriptService.CancelScript), true,
                        o => scriptServiceV1.CancelScriptAsync(new CancelScriptCommand(context.ScriptTicket, context.NextLogSequence), o), CancellationToken.None);
                    return Result(v1);
                case ScriptServiceVersion.KubernetesScriptServiceVersion1:
                    var k8s = await Call(recorder, logger, nameof(IKubernetesScriptServiceV1), nameof(IKubernetesScriptServiceV1.CancelScript), true,
                        o => kubernetesScriptServiceV1.CancelScriptAsync(new ScriptStatusRequestV2(context.ScriptTicket, context.NextLogSequence), o), CancellationToken.None);
                    return Result(k8s, context.ScripServiceVersionUsed);
                default:
                    var v2 = await Call(recorder, logger, nameof(IScriptServiceV2), nameof(IScriptServiceV2.CancelScript), true,
                        o => scriptServiceV2.CancelScriptAsync(new ScriptStatusRequestV2(context.ScriptTicket, context.NextLogSequence), o), CancellationToken.None);
                    return Result(v2, context.ScripServiceVersionUsed);
            }
        }

        /// <summary>
        /// The first service answers a complete with the last log lines; the newer ones answer nothing, so their
        /// last lines and exit code are read first.
        /// </summary>
        async Task<ScriptStatus?> Complete(CommandContext context, ITentacleClientTaskLog logger, RpcCallRecorder recorder, CancellationToken cancellationToken)
        {
            if (context.ScripServiceVersionUsed == ScriptServiceVersion.ScriptServiceVersion1)
            {
                var v1 = await Call(recorder, logger, nameof(IScriptService), nameof(IScriptService.CompleteScript), true,
                    o => scriptServiceV1.CompleteScriptAsync(new CompleteScriptCommand(context.ScriptTicket, context.NextLogSequence), o), cancellationToken);
                return Result(v1).ScriptStatus;
            }

            var last = await Status(context, logger, recorder, cancellationToken);
            var request = new ScriptStatusRequestV2(context.ScriptTicket, last.ContextForNextCommand.NextLogSequence);
            if (context.ScripServiceVersionUsed == ScriptServiceVersion.KubernetesScriptServiceVersion1)
                await Call(recorder, logger, nameof(IKubernetesScriptServiceV1), nameof(IKubernetesScriptServiceV1.CompleteScript), true,
                    async o => { await kubernetesScriptServiceV1.CompleteScriptAsync(request, o); return true; }, cancellationToken);
            else
                await Call(recorder, logger, nameof(IScriptServiceV2), nameof(IScriptServiceV2.CompleteScript), true,
                    async o => { await scriptServiceV2.CompleteScriptAsync(request, o); return true; }, cancellationToken);
            return last.ScriptStatus;
        }

        /// <summary>The services the agent hosts: asked once per client; an agent without the capabilities service only has the first script service.</summary>
        async Task<IReadOnlyList<string>> Capabilities(ITentacleClientTaskLog logger, RpcCallRecorder recorder, CancellationToken cancellationToken)
        {
            if (capabilities != null) return capabilities;
            var legacyOnly = new[] { nameof(IScriptService), nameof(IFileTransferService) };
            if (ServiceNotFoundCache.IsKnownMissing(halibut, serviceEndPoint.BaseUri, nameof(ICapabilitiesServiceV2)))
                return capabilities = legacyOnly;
            try
            {
                var response = await Call(recorder, logger, nameof(ICapabilitiesServiceV2), nameof(ICapabilitiesServiceV2.GetCapabilities), true,
                    o => capabilitiesServiceV2.GetCapabilitiesAsync(o), cancellationToken);
                return capabilities = response.SupportedCapabilities;
            }
            catch (Exception ex) when (ServiceNotFoundCache.Remember(halibut, serviceEndPoint.BaseUri, nameof(ICapabilitiesServiceV2), ex))
            {
                logger.Verbose($"The agent at {serviceEndPoint.BaseUri} does not host the capabilities service; using the first script service.");
                return capabilities = legacyOnly;
            }
        }

        static ScriptOperationExecutionResult Result(ScriptStatusResponse response)
            => new(new ScriptStatus(response.State, response.ExitCode, response.Logs),
                new CommandContext(response.Ticket, response.NextLogSequence, ScriptServiceVersion.ScriptServiceVersion1));

        static ScriptOperationExecutionResult Result(ScriptStatusResponseV2 response, ScriptServiceVersion version)
            => new(new ScriptStatus(response.State, response.ExitCode, response.Logs),
                new CommandContext(response.Ticket, response.NextLogSequence, version));

        /// <summary>
        /// One remote call, timed per attempt. A call interrupted on the way (a network error) is tried again: at
        /// least the options' minimum number of times, and while retries are enabled, until their duration is up.
        /// An error the agent itself answered, or cancellation, ends it at once.
        /// </summary>
        async Task<T> Call<T>(RpcCallRecorder recorder, ITentacleClientTaskLog logger, string service, string method, bool mayRetry,
            Func<HalibutProxyRequestOptions, Task<T>> call, CancellationToken cancellationToken)
        {
            var rpcCall = new RpcCall(service, method);
            var start = DateTimeOffset.UtcNow;
            var total = Stopwatch.StartNew();
            var attempts = new List<TimedOperation>();
            var retrySettings = options.RpcRetrySettings;
            while (true)
            {
                var attemptStart = DateTimeOffset.UtcNow;
                var attempt = Stopwatch.StartNew();
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var result = await call(new HalibutProxyRequestOptions(cancellationToken));
                    attempts.Add(new TimedOperation(attemptStart, attempt.Elapsed, null));
                    recorder.Record(new RpcCallMetrics(rpcCall, start, total.Elapsed, attempts, null));
                    return result;
                }
                catch (Exception ex)
                {
                    attempts.Add(new TimedOperation(attemptStart, attempt.Elapsed, ex));
                    var interrupted = ex.IsNetworkError() == HalibutNetworkExceptionType.IsNetworkError && !cancellationToken.IsCancellationRequested;
                    var again = mayRetry && interrupted &&
                                (attempts.Count < options.MinimumAttemptsForInterruptedLongRunningCalls ||
                                 (retrySettings.RetriesEnabled && total.Elapsed + DelayBetweenAttempts < retrySettings.RetryDuration));
                    if (!again)
                    {
                        recorder.Record(new RpcCallMetrics(rpcCall, start, total.Elapsed, attempts, ex));
                        throw;
                    }

                    logger.Verbose($"{rpcCall} to {serviceEndPoint.BaseUri} was interrupted ({ex.Message}); trying again (attempt {attempts.Count + 1}).");
                    await DelayWithoutException.Delay(DelayBetweenAttempts, cancellationToken);
                }
            }
        }

        public void Dispose()
        {
            // the runtime owns the connections; this client holds none of its own
        }

        class NoObserver : ITentacleClientObserver
        {
            public void RpcCallCompleted(RpcCallMetrics rpcCallMetrics, ITentacleClientTaskLog taskLog) { }
            public void UploadFileCompleted(ClientOperationMetrics clientOperationMetrics, ITentacleClientTaskLog taskLog) { }
            public void DownloadFileCompleted(ClientOperationMetrics clientOperationMetrics, ITentacleClientTaskLog taskLog) { }
            public void ExecuteScriptCompleted(ClientOperationMetrics clientOperationMetrics, ITentacleClientTaskLog taskLog) { }
        }
    }

    // The asynchronous faces of the agent's services, as the remote-call runtime hands them out.
    interface IAsyncClientScriptService
    {
        Task<ScriptTicket> StartScriptAsync(StartScriptCommand command, HalibutProxyRequestOptions options);
        Task<ScriptStatusResponse> GetStatusAsync(ScriptStatusRequest request, HalibutProxyRequestOptions options);
        Task<ScriptStatusResponse> CancelScriptAsync(CancelScriptCommand command, HalibutProxyRequestOptions options);
        Task<ScriptStatusResponse> CompleteScriptAsync(CompleteScriptCommand command, HalibutProxyRequestOptions options);
    }

    interface IAsyncClientScriptServiceV2
    {
        Task<ScriptStatusResponseV2> StartScriptAsync(StartScriptCommandV2 command, HalibutProxyRequestOptions options);
        Task<ScriptStatusResponseV2> GetStatusAsync(ScriptStatusRequestV2 request, HalibutProxyRequestOptions options);
        Task<ScriptStatusResponseV2> CancelScriptAsync(ScriptStatusRequestV2 request, HalibutProxyRequestOptions options);
        Task CompleteScriptAsync(ScriptStatusRequestV2 request, HalibutProxyRequestOptions options);
    }

    interface IAsyncClientKubernetesScriptServiceV1
    {
        Task<ScriptStatusResponseV2> StartScriptAsync(StartKubernetesScriptCommandV1 command, HalibutProxyRequestOptions options);
        Task<ScriptStatusResponseV2> GetStatusAsync(ScriptStatusRequestV2 request, HalibutProxyRequestOptions options);
        Task<ScriptStatusResponseV2> CancelScriptAsync(ScriptStatusRequestV2 request, HalibutProxyRequestOptions options);
        Task CompleteScriptAsync(ScriptStatusRequestV2 request, HalibutProxyRequestOptions options);
    }

    interface IAsyncClientCapabilitiesServiceV2
    {
        Task<CapabilitiesResponseV2> GetCapabilitiesAsync(HalibutProxyRequestOptions options);
    }

    interface IAsyncClientFileTransferService
    {
        Task<UploadResult> UploadFileAsync(string remotePath, DataStream upload, HalibutProxyRequestOptions options);
        Task<DataStream?> DownloadFileAsync(string remotePath, HalibutProxyRequestOptions options);
    }
}
