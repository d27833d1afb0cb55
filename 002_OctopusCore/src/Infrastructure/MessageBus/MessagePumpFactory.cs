/*
 * Builds message pumps for handler types, passing each one the shared transport, pipeline factory,
 * node name, backoff executor and metric producer that the factory was constructed with. Each
 * Build call returns a new pump that has not started, so the caller must call Start and later
 * dispose it.
 */
using System;
using Octopus.Core.Configuration;
using Octopus.Core.Infrastructure.MessageBus.Transports;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;
using Octopus.Core.Infrastructure.Persistence.RetryPolicies;
using Serilog;

namespace Octopus.Core.Infrastructure.MessageBus
{
    public class MessagePumpFactory : IMessagePumpFactory
    {
        private readonly IMessageBusTransport transport;
        private readonly ILogger logger;
        private readonly IPipelineFactory pipelineFactory;

        private readonly IServerNodeName serverNodeName;
        private readonly IExecutorWithBackoffPolicy executorWithBackoffPolicy;
        private readonly IMessageBusMetricProducer messageBusMetricProducer;

        public MessagePumpFactory(IMessageBusTransport transport,
                                  ILogger logger,
                                  IPipelineFactory pipelineFactory,
                                  IServerNodeName serverNodeName,
                                  IExecutorWithBackoffPolicy executorWithBackoffPolicy,
                                  IMessageBusMetricProducer messageBusMetricProducer)
        {
            this.transport = transport;
            this.logger = logger;
            this.pipelineFactory = pipelineFactory;
            this.serverNodeName = serverNodeName;
            this.executorWithBackoffPolicy = executorWithBackoffPolicy;
            this.messageBusMetricProducer = messageBusMetricProducer;
        }

        public IMessagePump Build(Type handlerType)
        {
            // The logger is tagged with the MessagePump source context and the handler's full
            // name, so log entries from each pump can be traced back to its handler.
            var factoryLogger = logger.ForContext<MessagePump>().ForContext("HandlerType", handlerType.FullName);
            return new MessagePump(transport, factoryLogger, pipelineFactory, handlerType, serverNodeName, executorWithBackoffPolicy, messageBusMetricProducer);
        }
    }
}
