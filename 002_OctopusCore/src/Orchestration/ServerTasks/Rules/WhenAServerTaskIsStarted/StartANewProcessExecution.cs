/*
 * Reacts to a server task starting by sending a start-execution command on the core service bus,
 * but only for tasks on the V2Resilient pipeline; other tasks are ignored. Handle creates fresh
 * trace and span IDs and takes one clock reading. It opens a tracing activity with them and passes
 * the same IDs and instant into the command. The command is built inside a child lifetime scope
 * tagged for the server task, through a unit of work that runs StartExecutionCommandFactory. That
 * scope is disposed before the command is sent.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using NodaTime;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Infrastructure.DependencyInjection;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Orchestration.ServerTasks.Rules.WhenAServerTaskIsStarted
{
    public class StartANewProcessExecution : IHandleDomainEvent<ServerTaskStartedDomainEvent>
    {
        readonly ILifetimeScope lifetimeScope;
        readonly ICoreServiceBus coreServiceBus;
        readonly IClock clock;

        public StartANewProcessExecution(ILifetimeScope lifetimeScope, ICoreServiceBus coreServiceBus, IClock clock)
        {
            this.lifetimeScope = lifetimeScope;
            this.coreServiceBus = coreServiceBus;
            this.clock = clock;
        }

        public async Task Handle(ServerTaskStartedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            var serverTask = domainEvent.ServerTask;

            if (serverTask.ExecutionPipeline == ExecutionPipeline.V2Resilient)
            {
                var activitySpanId = ActivitySpanId.CreateRandom();
                var activityTraceId = ActivityTraceId.CreateRandom();
                // Taking one reading means the activity's start and the command's start time are
                // the same instant.
                var currentInstant = clock.GetCurrentInstant();

                // The activity stays open while the command is both built and sent, so both steps
                // fall inside it.
                using (ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
                           activityTraceId,
                           activitySpanId,
                           $"Handle {nameof(ServerTaskStartedDomainEvent)}",
                           currentInstant))
                {
                    var startExecutionCommand =
                        await CreateStartExecutionCommand(cancellationToken, serverTask, currentInstant, activityTraceId, activitySpanId);
                    await coreServiceBus.Send(startExecutionCommand, cancellationToken);
                }
            }
        }

        async Task<StartExecutionCommand> CreateStartExecutionCommand(CancellationToken cancellationToken,
            ServerTask serverTask,
            Instant startTime,
            ActivityTraceId activityTraceId,
            ActivitySpanId activitySpanId)
        {
            // The SpaceId check runs while the arguments are evaluated, so a task without a space
            // throws InvalidOperationException before any scope is created and nothing is sent.
            // The empty callback adds no registrations to the scope.
            await using var workScope = lifetimeScope.BeginLifetimeScopeForServerTask(
                MatchingScopeLifetimeTags.OctopusTaskScope,
                serverTask.Id.ToServerTaskId(),
                serverTask.SpaceId ?? throw new InvalidOperationException("Space ID expected"),
                _ => { });

            // The factory is resolved inside the unit of work from the task-specific scope, so its
            // dependencies belong to that scope, not to the handler's.
            return await workScope.Resolve<IUnitOfWorkExecutor>().Execute<StartExecutionCommandFactory, StartExecutionCommand>(
                async (factory, ct) => await factory.Create(serverTask, startTime, activityTraceId, activitySpanId, ct),
                cancellationToken);
        }
    }
}
