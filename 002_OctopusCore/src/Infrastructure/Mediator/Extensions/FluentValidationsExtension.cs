/*
 * Mediator extension that runs FluentValidation validators, resolved from the per-call Autofac
 * scope, against requests, commands, broadcast requests and events before they are handled, and
 * against handler responses afterwards. An input that fails validation raises a DomainException
 * carrying the validation text, so it reaches the caller as a domain error. A response that fails
 * is reported through ThisShouldNeverHappen and treated as a handler defect rather than a user
 * error. When no validator is registered for the type, each step does nothing.
 */
using Autofac;
using FluentValidation;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.ShouldNeverHappen;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure.Mediator.Extensions;

public class FluentValidationsExtension : IMediatorExtension
{
    public async Task BeforeRequest<TRequest, TResponse>(IRequest<TRequest, TResponse> request, ILifetimeScope scope, CancellationToken cancellationToken) where TRequest : IRequest<TRequest, TResponse>
    {
        // ResolveOptional yields null when no IValidator<TRequest> is registered, so request types
        // without a validator pass unchecked; lookup is by the concrete TRequest, not the
        // interface.
        var validator = scope.ResolveOptional<IValidator<TRequest>>();
        if (validator is not null)
        {
            // The self-referencing constraint means the request is expected to be its own
            // TRequest; a request object of any other runtime type would make this cast throw
            // InvalidCastException.
            var response = await validator.ValidateAsync((TRequest)request, cancellationToken);
            // The validation result's text, which carries its error messages, becomes the
            // DomainException message.
            if (!response.IsValid) throw new DomainException(response.ToString()!);
        }
    }

    public async Task AfterRequest<TRequest, TResponse>(IRequest<TRequest, TResponse> request, TResponse response, ILifetimeScope scope, CancellationToken cancellationToken)
        where TRequest : IRequest<TRequest, TResponse>
    {
        // Response validators are looked up by TResponse, independently of whether the request
        // itself had a validator.
        var validator = scope.ResolveOptional<IValidator<TResponse>>();
        if (validator is not null)
        {
            var validationResult = await validator.ValidateAsync(response, cancellationToken);
            // Throw receives the offending response; the failure details are embedded in the
            // message through the result's string form.
            if (!validationResult.IsValid)
                ThisShouldNeverHappen.Since("2022-11-24")
                    .But($"An invalid response object of type {typeof(TResponse).FullName} was returned from a request handler. Details: {validationResult}")
                    .Throw(response);
        }
    }

    public async Task BeforeCommand<TCommand, TResponse>(ICommand<TCommand, TResponse> command, ILifetimeScope scope, CancellationToken cancellationToken) where TCommand : ICommand<TCommand, TResponse>
    {
        var validator = scope.ResolveOptional<IValidator<TCommand>>();
        if (validator is not null)
        {
            // Same cast rule as for requests: the command instance must be of type TCommand.
            var response = await validator.ValidateAsync((TCommand)command, cancellationToken);
            if (!response.IsValid) throw new DomainException(response.ToString()!);
        }
    }

    public async Task AfterCommand<TCommand, TResponse>(ICommand<TCommand, TResponse> command,
        TResponse response, ILifetimeScope scope, CancellationToken cancellationToken) where TCommand : ICommand<TCommand, TResponse>
    {
        var validator = scope.ResolveOptional<IValidator<TResponse>>();
        if (validator is not null)
        {
            var validationResult = await validator.ValidateAsync(response, cancellationToken);
            if (!validationResult.IsValid)
                ThisShouldNeverHappen.Since("2022-11-24")
                    .But($"An invalid response object of type {typeof(TResponse).FullName} was returned from a request handler. Details: {validationResult}")
                    .Throw(response);
        }
    }

    public async Task BeforeBroadcastRequest<TRequest, TResponse>(IBroadcastRequest<TRequest, TResponse> request,
        ILifetimeScope scope, CancellationToken cancellationToken) where TRequest : IBroadcastRequest<TRequest, TResponse>
    {
        var validator = scope.ResolveOptional<IValidator<TRequest>>();
        if (validator is not null)
        {
            var response = await validator.ValidateAsync((TRequest)request, cancellationToken);
            if (!response.IsValid) throw new DomainException(response.ToString()!);
        }
    }

    public async Task AfterEachBroadcastRequest<TRequest, TResponse>(IBroadcastRequest<TRequest, TResponse> request, TResponse response, ILifetimeScope scope,
        CancellationToken cancellationToken) where TRequest : IBroadcastRequest<TRequest, TResponse>
    {
        // Validates a single broadcast response per call, so a validator for TResponse runs once
        // for every response passed in.
        var validator = scope.ResolveOptional<IValidator<TResponse>>();
        if (validator is not null)
        {
            var validationResult = await validator.ValidateAsync(response, cancellationToken);
            if (!validationResult.IsValid)
                ThisShouldNeverHappen.Since("2022-11-24")
                    .But($"An invalid response object of type {typeof(TResponse).FullName} was returned from a request handler. Details: {validationResult}")
                    .Throw(response);
        }
    }

    public async Task BeforePublish<TEvent>(TEvent @event, ILifetimeScope scope, CancellationToken cancellationToken) where TEvent : IEvent
    {
        // The validator is chosen by the static TEvent, not the runtime type, so an event
        // published through a base-typed variable is checked only by the base type's validator.
        var validator = scope.ResolveOptional<IValidator<TEvent>>();
        if (validator is not null)
        {
            var response = await validator.ValidateAsync(@event, cancellationToken);
            if (!response.IsValid) throw new DomainException(response.ToString()!);
        }
    }
}
