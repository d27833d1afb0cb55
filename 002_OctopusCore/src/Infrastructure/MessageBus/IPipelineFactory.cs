/*
 * Builds and runs a message-handling pipeline for one message. The caller supplies the message's
 * sequence number, its metadata, the consumer group id, the handler type and a cancellation token.
 * One overload takes an event, and the other takes a command whose response type must be an
 * IResponse.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure.MessageBus
{
    public interface IPipelineFactory
    {
        Task BuildAndRun<TEvent>(
            long sequenceNumber,
            TEvent e,
            IReadOnlyDictionary<string, object> metadata,
            string consumerGroupId,
            Type handlerType,
            CancellationToken cancellationToken
        ) where TEvent : IEvent;

        /// <summary>
        /// The command type is tied to itself through the self-referencing ICommand&lt;TCommand,
        /// TResponse&gt; constraint.
        /// </summary>
        Task BuildAndRun<TCommand, TResponse>(
            long sequenceNumber,
            ICommand<TCommand, TResponse> command,
            IReadOnlyDictionary<string, object> metadata,
            string consumerGroupId,
            Type handlerType,
            CancellationToken cancellationToken
        )
            where TCommand : ICommand<TCommand, TResponse>
            where TResponse : IResponse;
    }
}
