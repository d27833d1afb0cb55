/*
 * Runs commands built from script service messages through the mediator inside a system-scoped
 * unit of work, without the caller waiting. Commands whose type carries
 * CanRetryServiceMessagePublishAttribute run under a Polly retry pipeline; others run once.
 * Failures do not reach the caller: they are logged once inside the mediator delegate and again in
 * ExecuteViaMediator.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Attributes;
using Polly;
using Polly.Retry;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;

public class ServiceMessageCommandExecutor : IServiceMessageCommandExecutor
{
    readonly ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutor;
    readonly ILogger logger;
    /// <summary>
    /// Open generic IMediator.Do, looked up once and closed per command with the command and
    /// response types from ConverterDetails.
    /// </summary>
    private static readonly MethodInfo MediatorDoMethod = typeof(IMediator).GetMethod(nameof(IMediator.Do))!;
    public ServiceMessageCommandExecutor(
        ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutor,
        ILogger logger)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.logger = logger;
    }

    public void FireAndForget(ConverterCommandPair command)
    {
        // The returned task is discarded and no cancellation is passed, so the command runs on
        // after this returns; the catch in ExecuteViaMediator is what keeps its failures from
        // going unobserved.
        ExecuteViaMediator(command, CancellationToken.None);
    }

    private async Task ExecuteViaMediator(ConverterCommandPair converterCommandPair, CancellationToken cancellationToken)
    {
        var commandType = converterCommandPair.Command.GetType();
        // Check if the command has the CanRetryServiceMessagePublishAttribute, if it does, use Polly to retry the command
        var canRetryServiceMessagePublishAttribute = commandType.GetCustomAttribute<CanRetryServiceMessagePublishAttribute>();

        try
        {
            if (canRetryServiceMessagePublishAttribute is null)
            {

                var executeTask = GetMediatorExecutionTask(converterCommandPair);
                await unitOfWorkExecutor.GetExecutor().Execute(executeTask, cancellationToken);
            }
            else
            {

                // Any exception triggers an immediate retry; with MaxRetryAttempts of 3 the
                // command is tried up to four times, and each attempt asks for a new executor and
                // delegate.
                var resiliencePipeline = new ResiliencePipelineBuilder()
                    .AddRetry(new RetryStrategyOptions
                    {
                        ShouldHandle = new PredicateBuilder().Handle<Exception>(),
                        MaxRetryAttempts = canRetryServiceMessagePublishAttribute.MaxRetryAttempts,
                        Delay = TimeSpan.Zero
                    }).Build();

                await resiliencePipeline.ExecuteAsync(
                    async (ct) =>
                    {
                        var executeTask = GetMediatorExecutionTask(converterCommandPair);
                        await unitOfWorkExecutor.GetExecutor().Execute(executeTask, ct);
                    }, cancellationToken);
            }
        }
        catch (Exception e)
        {
            logger.Error(e, "Failed to execute command {CommandType} handling script output {ScriptOutputActionName}", commandType, converterCommandPair.ScriptOutputActionName);
        }
    }

    private Func<IMediator, CancellationToken, Task> GetMediatorExecutionTask(ConverterCommandPair pair)
    {
        return async (mediator, token) =>
        {
            try
            {
                // Reflection is needed because the command's static type is object; an exception
                // thrown synchronously by Do arrives wrapped in TargetInvocationException.
                await (Task)MediatorDoMethod.MakeGenericMethod(pair.ConverterDetails.CommandType, pair.ConverterDetails.ResponseType).Invoke(mediator, new[] { pair.Command, token })!;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to publish scriptOutputAction '{ScriptOutputActionName}' using converter '{ConverterType}'", pair.ScriptOutputActionName, pair.ConverterDetails.Converter.GetType());
                // Rethrown so the retry pipeline sees the failure and can try again.
                throw;
            }
        };
    }
}

/// <summary>
/// Pairs a command object with the converter details that produced it and the service message name
/// used in log messages.
/// </summary>
public record ConverterCommandPair(string ScriptOutputActionName, ConverterDetails ConverterDetails, object Command);
