/*
 * Wraps another mediator and checks data-annotation attributes on messages going in and on
 * responses coming out. Do, Request and BroadcastRequest each validate the incoming message first,
 * forward it to the inner mediator, and then check each response with TryValidateObject. An
 * invalid response is reported through ThisShouldNeverHappen with the response type and the
 * collected error messages. Publish only validates the event, because events return nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ShouldNeverHappen;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Base;

namespace Octopus.Core.Infrastructure.Mediator.Decorators;

public class SystemComponentModelValidationDecorator : IMediator
{
    /// <summary>
    /// The wrapped mediator that does the real dispatch. This decorator only adds checks and passes
    /// cancellation tokens through unchanged.
    /// </summary>
    readonly IMediator inner;

    public SystemComponentModelValidationDecorator(IMediator inner)
    {
        this.inner = inner;
    }

    public async Task<TResponse> Do<TCommand, TResponse>(ICommand<TCommand, TResponse> command, CancellationToken cancellationToken)
        where TCommand : ICommand<TCommand, TResponse>
    {
        // With validateAllProperties set to true, every annotated property is checked, not just
        // [Required] ones. A failure throws ValidationException, so the inner handler never runs
        // for an invalid command.
        Validator.ValidateObject(command, new ValidationContext(command), validateAllProperties: true);
        var response = await inner.Do(command, cancellationToken);
        var responseValidationResults = new List<ValidationResult>();
        // Responses are checked without validateAllProperties, so only [Required] property
        // attributes and type-level rules run on them. A null response makes the ValidationContext
        // constructor throw ArgumentNullException.
        if (!Validator.TryValidateObject(response, new ValidationContext(response), responseValidationResults))
        {
            ThisShouldNeverHappen.Since("2022-11-24")
                .But($"An invalid response object of type {typeof(TResponse).FullName} was returned from a command handler. Details: {string.Join(Environment.NewLine, responseValidationResults.Select(x => x.ErrorMessage))}")
                .Throw(response);
        }

        return response;
    }

    public async Task<TResponse> Request<TRequest, TResponse>(IRequest<TRequest, TResponse> request, CancellationToken cancellationToken)
        where TRequest : IRequest<TRequest, TResponse>
    {
        Validator.ValidateObject(request, new ValidationContext(request), validateAllProperties: true);
        var response = await inner.Request(request, cancellationToken);
        var responseValidationResults = new List<ValidationResult>();
        if (!Validator.TryValidateObject(response, new ValidationContext(response), responseValidationResults))
        {
            ThisShouldNeverHappen.Since("2022-11-24")
                .But($"An invalid response object of type {typeof(TResponse).FullName} was returned from a request handler. Details: {string.Join(Environment.NewLine, responseValidationResults.Select(x => x.ErrorMessage))}")
                .Throw(response);
        }

        return response;
    }

    public async IAsyncEnumerable<TResponse> BroadcastRequest<TRequest, TResponse>(IBroadcastRequest<TRequest, TResponse> request, [EnumeratorCancellation] CancellationToken cancellationToken)
        where TRequest : IBroadcastRequest<TRequest, TResponse>
    {
        // Because this is an async iterator, nothing here runs until the caller starts
        // enumerating. The request is validated on the first MoveNextAsync, not when
        // BroadcastRequest is called.
        Validator.ValidateObject(request, new ValidationContext(request), validateAllProperties: true);
        var responseValidationResults = new List<ValidationResult>();

        await foreach (var response in inner.BroadcastRequest(request, cancellationToken))
        {
            // Each streamed response is checked as it arrives and yielded only after its check, so
            // earlier items may already have reached the caller.
            if (!Validator.TryValidateObject(response, new ValidationContext(response), responseValidationResults))
            {
                ThisShouldNeverHappen.Since("2022-11-24")
                    .But($"An invalid response object of type {typeof(TResponse).FullName} was returned from a request handler. Details: {string.Join(Environment.NewLine, responseValidationResults.Select(x => x.ErrorMessage))}")
                    .Throw(response);
            }
            yield return response;
        }
    }

    public async Task Publish<TEvent>(TEvent @event, CancellationToken cancellationToken)
        where TEvent : IEvent
    {
        // A ValidationException here stops the event before the inner mediator sees it.
        Validator.ValidateObject(@event, new ValidationContext(@event), validateAllProperties: true);
        await inner.Publish(@event, cancellationToken);
    }
}
