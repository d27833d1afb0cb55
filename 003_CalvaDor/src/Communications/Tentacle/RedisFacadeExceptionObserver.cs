/*
 * Turns Redis events reported by Halibut's Redis queue facade into structured log entries, each
 * tagged with a monitoring key. Connection failures and failed operations are logged as errors,
 * server error replies as warnings, and restored connections as information. The endpoint is
 * attached through ForContextIfNotNull.
 */
using System;
using Octopus.Core.Infrastructure.Logging;
using Serilog;
using StackExchange.Redis;

namespace CalvaDor.Communications.Tentacle;

public class RedisFacadeExceptionObserver : Halibut.Queue.Redis.RedisHelpers.IRedisFacadeObserver
{
    private readonly ILogger logger;

    public RedisFacadeExceptionObserver(ILogger logger)
    {
        this.logger = logger;
    }

    public void OnRedisConnectionFailed(string endPoint, ConnectionFailureType failureType, Exception exception)
    {
        logger.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.HalibutRedisPRQPotentialError)
            .ForContextIfNotNull("EndPoint", endPoint)
            .ForContext("ConnectionFailureType", failureType.ToString())
            .Error(exception, "Redis connection failed to endpoint {EndPoint} with failure type {FailureType}",
                endPoint, failureType);
    }

    public void OnRedisServerRepliedWithAnErrorMessage(string endPoint, string message)
    {
        logger.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.HalibutRedisPRQPotentialError)
            .ForContextIfNotNull("EndPoint", endPoint)
            .ForContext("RedisErrorMessage", message)
            .Warning("Redis server at endpoint {EndPoint} replied with error message: {ErrorMessage}",
                endPoint, message);
    }

    public void OnRedisConnectionRestored(string endPoint)
    {
        // Uses the Information monitoring key rather than the PotentialError key used by the other
        // events.
        logger.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.HalibutRedisPRQInformation)
            .ForContextIfNotNull("EndPoint", endPoint)
            .Information("Redis connection restored to endpoint {EndPoint}", endPoint);
    }

    public void OnRedisOperationFailed(Exception exception, bool willRetry)
    {
        // RetryStatus is either an empty string or "not ", so the message reads "will be retried"
        // or "will not be retried".
        logger.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.HalibutRedisPRQPotentialError)
            .ForContext("RedisOperationWillBeRetried", willRetry)
            .Error(exception, "Redis operation failed and will {RetryStatus}be retried",
                willRetry ? "" : "not ");
    }
}
