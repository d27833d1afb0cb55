/*
 * Wraps a pending request queue and passes every call straight through. Unexpected exceptions are
 * logged as errors under a monitoring key and then rethrown unchanged. Dequeue and queue-and-wait
 * rethrow without logging when the exception is an OperationCanceledException or the caller's
 * token is cancelled. IsEmpty, Count and disposal are forwarded with no logging.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Halibut.ServiceModel;
using Halibut.Transport.Protocol;
using Octopus.Core.Infrastructure.Logging;
using Serilog;

namespace CalvaDor.Communications.Tentacle;

public class PendingRequestQueueExceptionObservingDecorator : IPendingRequestQueue, IAsyncDisposable
{
    private readonly IPendingRequestQueue pendingRequestQueue;
    private readonly ILogger logger;

    public PendingRequestQueueExceptionObservingDecorator(IPendingRequestQueue pendingRequestQueue, ILogger logger)
    {
        this.pendingRequestQueue = pendingRequestQueue;
        this.logger = logger;
    }

    public async ValueTask DisposeAsync()
    {
        await pendingRequestQueue.DisposeAsync();
    }

    /// <summary>
    /// This call takes no token, so there is no cancellation filter; every exception is logged and
    /// then rethrown.
    /// </summary>
    public async Task ApplyResponse(ResponseMessage response, Guid requestActivityId)
    {
        try
        {
            await pendingRequestQueue.ApplyResponse(response, requestActivityId);
        }
        catch (Exception ex)
        {
            logger.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.HalibutRedisPRQPotentialError)
                .ForContext("RequestActivityId", requestActivityId)
                .Error(ex, "Exception occurred while applying response for request {RequestActivityId}", requestActivityId);
            // A bare throw keeps the original exception and stack trace for callers.
            throw;
        }
    }

    public async Task<RequestMessageWithCancellationToken> DequeueAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await pendingRequestQueue.DequeueAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is OperationCanceledException || cancellationToken.IsCancellationRequested)
        {
            // The first matching catch wins, so this cancellation filter must stay ahead of the
            // general catch.
            throw;
        }
        catch (Exception ex)
        {
            logger.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.HalibutRedisPRQPotentialError)
                .Error(ex, "Exception occurred while dequeuing request from pending request queue");
            throw;
        }
    }

    public async Task<ResponseMessage> QueueAndWaitAsync(RequestMessage request, CancellationToken cancellationToken)
    {
        try
        {
            return await pendingRequestQueue.QueueAndWaitAsync(request, cancellationToken);
        }
        catch (Exception ex) when (ex is OperationCanceledException || cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.HalibutRedisPRQPotentialError)
                .ForContext("RequestId", request.Id)
                .Error(ex, "Exception occurred while queuing and waiting for response to request {RequestId}", request.Id);
            throw;
        }
    }

    public bool IsEmpty => pendingRequestQueue.IsEmpty;

    public int Count => pendingRequestQueue.Count;
}
