/*
 * Logs exceptions reported from message serialisation or data stream storage as errors. Each entry
 * is tagged with a monitoring key and the name of the reporting method.
 */
using System;
using Halibut.Queue.Redis.MessageStorage;
using Octopus.Core.Infrastructure.Logging;
using Serilog;

namespace CalvaDor.Communications.Tentacle;

public class MessageSerialiserAndDataStreamStorageExceptionObserver : IMessageSerialiserAndDataStreamStorageExceptionObserver
{
    private readonly ILogger logger;

    public MessageSerialiserAndDataStreamStorageExceptionObserver(ILogger logger)
    {
        this.logger = logger;
    }

    public void OnException(Exception exception, string methodName)
    {
        // The method name goes both into a context property and into the message template.
        logger.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.HalibutRedisPRQError)
            .ForContext("MethodName", methodName)
            .Error(exception, "Unexpected exception in message serialization/storage method {MethodName} - This suggests the Redis Pending Request queue should be disabled.", methodName);
    }
}
