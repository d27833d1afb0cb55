/*
 * Mediator extension that checks DataAnnotations attributes on requests, commands, broadcast
 * requests and events before they are handled, and on handler responses afterwards. Inputs are
 * checked with Validator.ValidateObject, which throws ValidationException on failure rather than a
 * DomainException. Responses are checked with TryValidateObject; the collected messages are
 * reported through ThisShouldNeverHappen. Each validation context wraps the Autofac scope in an
 * AutofacServiceProvider, so validation code can resolve services through GetService. Every method
 * runs synchronously and returns a completed task.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Octopus.Core.ShouldNeverHappen;
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Infrastructure.Mediator.Extensions;

public class SystemComponentModelValidationExtension : IMediatorExtension
{
    public Task BeforeRequest<TRequest, TResponse>(IRequest<TRequest, TResponse> request, ILifetimeScope scope, CancellationToken cancellationToken) where TRequest : IRequest<TRequest, TResponse>
    {
        // No items dictionary is passed; the service provider is the scope's, so resolved services
        // share its lifetime.
        var context = new ValidationContext(request, new AutofacServiceProvider(scope), null);
        // validateAllProperties true makes every property validation attribute count, not only
        // [Required].
        Validator.ValidateObject(request, context, true);
        return Task.CompletedTask;
    }

    public Task AfterRequest<TRequest, TResponse>(IRequest<TRequest, TResponse> request, TResponse response, ILifetimeScope scope, CancellationToken cancellationToken)
        where TRequest : IRequest<TRequest, TResponse>
    {
        var results = new List<ValidationResult>();

        // A null response is skipped. This overload leaves validateAllProperties false, so among
        // property attributes only [Required] is evaluated; error messages are joined with
        // newlines for the report.
        if (response != null && !Validator.TryValidateObject(response, new ValidationContext(response, new AutofacServiceProvider(scope), null), results))
            ThisShouldNeverHappen.Since("2022-11-24").But($"An invalid response object of type {typeof(TResponse).FullName} was returned from a request handler. Details: {string.Join(Environment.NewLine, results.Select(x => x.ErrorMessage))}")
                .Throw(response);

        return Task.CompletedTask;
    }

    public Task BeforeCommand<TCommand, TResponse>(ICommand<TCommand, TResponse> command, ILifetimeScope scope, CancellationToken cancellationToken) where TCommand : ICommand<TCommand, TResponse>
    {
        var context = new ValidationContext(command, new AutofacServiceProvider(scope), null);
        Validator.ValidateObject(command, context, true);
        return Task.CompletedTask;
    }

    public Task AfterCommand<TCommand, TResponse>(ICommand<TCommand, TResponse> command, TResponse response, ILifetimeScope scope, CancellationToken cancellationToken) where TCommand : ICommand<TCommand, TResponse>
    {
        var results = new List<ValidationResult>();

        // Same response rules as for requests: null skipped, only [Required] among property
        // attributes, messages joined by newlines.
        if (response != null && !Validator.TryValidateObject(response, new ValidationContext(response, new AutofacServiceProvider(scope), null), results))
            ThisShouldNeverHappen.Since("2022-11-24").But($"An invalid response object of type {typeof(TResponse).FullName} was returned from a command handler. Details: {string.Join(Environment.NewLine, results.Select(x => x.ErrorMessage))}")
                .Throw(response);

        return Task.CompletedTask;
    }

    public Task BeforeBroadcastRequest<TRequest, TResponse>(IBroadcastRequest<TRequest, TResponse> request, ILifetimeScope scope, CancellationToken cancellationToken) where TRequest : IBroadcastRequest<TRequest, TResponse>
    {
        var context = new ValidationContext(request, new AutofacServiceProvider(scope), null);
        Validator.ValidateObject(request, context, true);
        return Task.CompletedTask;
    }

    public Task AfterEachBroadcastRequest<TRequest, TResponse>(IBroadcastRequest<TRequest, TResponse> request, TResponse response, ILifetimeScope scope,
        CancellationToken cancellationToken) where TRequest : IBroadcastRequest<TRequest, TResponse>
    {
        var results = new List<ValidationResult>();

        // Validates one broadcast response per call, with the same null skip and [Required]-only
        // property check.
        if (response != null && !Validator.TryValidateObject(response, new ValidationContext(response, new AutofacServiceProvider(scope), null), results))
            ThisShouldNeverHappen.Since("2022-11-24")
                .But($"An invalid response object of type {typeof(TResponse).FullName} was returned from a request handler. " +
                     $"Details: {string.Join(Environment.NewLine, results.Select(x => x.ErrorMessage))}")
                .Throw(response);

        return Task.CompletedTask;
    }

    public Task BeforePublish<TEvent>(TEvent @event, ILifetimeScope scope, CancellationToken cancellationToken) where TEvent : IEvent
    {
        var context = new ValidationContext(@event, new AutofacServiceProvider(scope), null);
        // Attributes are read from the event object passed in, with all properties checked; a
        // failure throws before the event is handed on.
        Validator.ValidateObject(@event, context, true);
        return Task.CompletedTask;
    }
}
