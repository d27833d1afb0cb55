/*
 * Wraps another IMediator and runs FluentValidation validators, resolved from an Autofac scope,
 * around each call it forwards. Inputs are validated before they reach the inner mediator, and a
 * failure throws DomainException carrying the validation result text, so the inner mediator never
 * sees input that failed. Outputs are validated after the inner call, and failures go to
 * ThisShouldNeverHappen, which treats a bad handler result as a bug rather than a domain error. If
 * no validator is registered for a type, that check is skipped. Events get only input validation.
 */
using System.Runtime.CompilerServices;
using FluentValidation;
using Autofac;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.ShouldNeverHappen;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Base;

namespace Octopus.Core.Infrastructure.Mediator.Decorators
{
    public class FluentValidationsDecorator : IMediator
    {
        readonly IMediator inner;
        /// <summary>
        /// Validators are resolved from this scope on every call, so its registrations decide which
        /// checks run.
        /// </summary>
        readonly ILifetimeScope scope;

        public FluentValidationsDecorator(IMediator inner, ILifetimeScope scope)
        {
            this.inner = inner;
            this.scope = scope;
        }

        public async Task<TResponse> Do<TCommand, TResponse>(ICommand<TCommand, TResponse> command,
            CancellationToken cancellationToken)
            where TCommand : ICommand<TCommand, TResponse>
        {
            // ResolveOptional yields null when no IValidator<TCommand> is registered, and the
            // command then passes unchecked. The cast turns the interface-typed argument into the
            // TCommand type the validator expects.
            var commandValidator = scope.ResolveOptional<IValidator<TCommand>>();
            if (commandValidator is not null)
            {
                var commandValidationResult = await commandValidator.ValidateAsync((TCommand)command, cancellationToken);
                if (!commandValidationResult.IsValid)
                    throw new DomainException(commandValidationResult.ToString());
            }

            // Reached only when there was no validator or the command passed, so the handler never
            // receives a rejected command.
            var response = await inner.Do(command, cancellationToken);

            // A failure at this point means the handler built a bad result, not that the caller
            // sent bad input, so it is not reported as DomainException.
            var responseValidator = scope.ResolveOptional<IValidator<TResponse>>();
            if (responseValidator is not null)
            {
                var responseValidationResult = await responseValidator.ValidateAsync(response, cancellationToken);
                if (!responseValidationResult.IsValid)
                    ThisShouldNeverHappen
                        .Since("2022-11-24")
                        .But($"An invalid response object of type {typeof(TResponse).FullName} was returned from a request handler. Details: {responseValidationResult}")
                        .Throw(response);
            }
            return response;
        }
        
        public async Task<TResponse> Request<TRequest, TResponse>(IRequest<TRequest, TResponse> request,
            CancellationToken cancellationToken)
            where TRequest : IRequest<TRequest, TResponse>
        {
            // Requests follow the same order as Do: validate the input, forward it, then validate
            // the result.
            var requestValidator = scope.ResolveOptional<IValidator<TRequest>>();
            if (requestValidator is not null)
            {
                var result = await requestValidator.ValidateAsync((TRequest)request, cancellationToken);
                if (!result.IsValid) throw new DomainException(result.ToString());
            }

            var response = await inner.Request(request, cancellationToken);

            var responseValidator = scope.ResolveOptional<IValidator<TResponse>>();
            if (responseValidator is not null)
            {
                var responseValidationResult = await responseValidator.ValidateAsync(response, cancellationToken);
                if (!responseValidationResult.IsValid)
                    ThisShouldNeverHappen
                        .Since("2022-11-24")
                        .But($"An invalid response object of type {typeof(TResponse).FullName} was returned from a request handler. Details: {responseValidationResult}")
                        .Throw(response);
            }

            return response;
        }

        public async IAsyncEnumerable<TResponse> BroadcastRequest<TRequest, TResponse>(
            IBroadcastRequest<TRequest, TResponse> request,
            [EnumeratorCancellation] CancellationToken cancellationToken)
            where TRequest : IBroadcastRequest<TRequest, TResponse>
        {
            // This is an async iterator, so this check runs only when the caller starts
            // enumerating, not when BroadcastRequest is called.
            var requestValidator = scope.ResolveOptional<IValidator<TRequest>>();
            if (requestValidator is not null)
            {
                var result = await requestValidator.ValidateAsync((TRequest)request, cancellationToken);
                if (!result.IsValid) throw new DomainException(result.ToString());
            }

            // Resolved once before the loop and reused for every streamed response.
            var responseValidator = scope.ResolveOptional<IValidator<TResponse>>();
            await foreach (var response in inner.BroadcastRequest(request, cancellationToken))
            {
                if (responseValidator is not null)
                {
                    var responseValidationResult =
                        await responseValidator.ValidateAsync(response, cancellationToken);
                    if (!responseValidationResult.IsValid)
                        ThisShouldNeverHappen
                            .Since("2022-11-24")
                            .But($"An invalid response object of type {typeof(TResponse).FullName} was returned from a request handler. Details: {responseValidationResult}")
                            .Throw(response);
                }

                // Each response reaches the caller only after its own check, one at a time as the
                // inner stream produces them.
                yield return response;
            }
        }

        public async Task Publish<TEvent>(TEvent @event, CancellationToken cancellationToken) where TEvent : IEvent
        {
            // This variable holds the event validator. Publish returns nothing, so only the event
            // itself can be checked.
            var publisher = scope.ResolveOptional<IValidator<TEvent>>();
            if (publisher is not null)
            {
                var result = await publisher.ValidateAsync(@event, cancellationToken);
                if (!result.IsValid) throw new DomainException(result.ToString());
            }

            await inner.Publish(@event, cancellationToken);
        }
    }
}
