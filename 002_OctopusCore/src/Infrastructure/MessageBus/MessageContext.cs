/*
 * Carries one delivered message together with its sequence number, metadata, consumer group and
 * handler type for the code that runs a handler. The constructor is private, so the two Create
 * overloads are the only way to build one. Their constraints limit the message to an IEvent, or to
 * an ICommand paired with an IResponse type, even though it is stored as object.
 */
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure.MessageBus
{
    public class MessageContext
    {
        MessageContext(long sequenceNumber, object message, IReadOnlyDictionary<string, object> metadata, string consumerGroupId, Type handlerType)
        {
            SequenceNumber = sequenceNumber;
            Message = message;
            Metadata = metadata;
            ConsumerGroupId = consumerGroupId;
            HandlerType = handlerType;
        }

        public long SequenceNumber { get; }
        public object Message { get; }
        public IReadOnlyDictionary<string, object> Metadata { get; }
        public Type HandlerType { get; }
        public string ConsumerGroupId { get; }

        public static MessageContext Create<TEvent>(long sequenceNumber, TEvent message, IReadOnlyDictionary<string, object> metadata, string consumerGroupId, Type handlerType) where TEvent : IEvent
        {
            return new MessageContext(sequenceNumber, message, metadata, consumerGroupId, handlerType);
        }

        public static MessageContext Create<TCommand, TResponse>(long sequenceNumber, ICommand<TCommand, TResponse> message, IReadOnlyDictionary<string, object> metadata, string consumerGroupId, Type handlerType) where TCommand : ICommand<TCommand, TResponse> where TResponse : IResponse
        {
            return new MessageContext(sequenceNumber, message, metadata, consumerGroupId, handlerType);
        }
    }
}
