/*
 * Handles a server-task started event for tasks on the V2Resilient pipeline. It first finds or
 * creates the stored link between the task and a process execution id. It then builds a
 * StartExecutionCommand inside a unit of work scoped to the task and sends it on the core service
 * bus. The same trace and span ids used for the activity are passed into the command. The link
 * created here is the record that the resume handler later reads.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using NodaTime;
using Octopus.Core.Accounts;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Infrastructure.DependencyInjection;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Runbooks;
using Octopus.Core.Model.ServerTaskProcessExecutions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks.Rules.WhenAServerTaskIsStarted;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using Serilog;
using Octopus.Core.Features.ServerTaskProcessExecutions.MessageContracts;

namespace Octopus.Core.AntiCorruptionLayer.ServerTasks
{
    public class WhenAServerTaskStartsStartANewProcessExecution(
        ILifetimeScope lifetimeScope,
        ICoreServiceBus coreServiceBus,
        IClock clock,
        IDocumentStore<ServerTaskProcessExecution, ServerTaskProcessExecutionId> serverTaskProcessExecutionDocumentStore)
        : IHandleDomainEvent<ServerTaskStartedDomainEvent>
    {
        private readonly ILifetimeScope lifetimeScope = lifetimeScope;
        private readonly ICoreServiceBus coreServiceBus = coreServiceBus;
        private readonly IClock clock = clock;
        private readonly IDocumentStore<ServerTaskProcessExecution, ServerTaskProcessExecutionId> serverTaskProcessExecutionDocumentStore = serverTaskProcessExecutionDocumentStore;

        public async Task Handle(ServerTaskStartedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            var serverTask = domainEvent.ServerTask;
            // Other pipelines are ignored, so no record is stored and no command is sent for them.
            if (serverTask.ExecutionPipeline == ExecutionPipeline.V2Resilient)
            {
                // These ids both start the linked activity and travel in the start command, so
                // work done on the other side of the bus can join this trace.
                var spanId = ActivitySpanId.CreateRandom();
                var traceId = ActivityTraceId.CreateRandom();
                var currentInstant = clock.GetCurrentInstant();
                using var _ = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(traceId, spanId, "Handle ServerTaskStartedDomainEvent", currentInstant);
                // The record must exist before the command is built, because its
                // ProcessExecutionId is what the command carries.
                var serverTaskProcessExecution = await GetOrCreateServerTaskProcessExecution(serverTask, cancellationToken);
                var command = await CreateStartExecutionCommand(cancellationToken, serverTask, currentInstant, traceId, spanId, serverTaskProcessExecution.ProcessExecutionId!);
                await coreServiceBus.Send(command, cancellationToken);
            }
        }

        /// <summary>
        /// The method is idempotent per task: if a record is already stored, for example when the
        /// started event is handled twice, it is reused, so the same ProcessExecutionId is sent
        /// again instead of a new one.
        /// </summary>
        private async Task<ServerTaskProcessExecution> GetOrCreateServerTaskProcessExecution(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var serverTaskId = serverTask.Id.ToServerTaskId();
            var serverTaskProcessExecution = await serverTaskProcessExecutionDocumentStore.FindOrDefault(serverTaskId, cancellationToken);
            if (serverTaskProcessExecution is not null)
                return serverTaskProcessExecution;
            // The space id is checked only when a new record has to be created, because the record
            // stores it.
            var spaceId = serverTask.SpaceId ?? throw new InvalidOperationException("Space ID expected");
            // The document id is allocated from the store first, then used to build the record
            // that links the server task to a new ProcessExecutionId.
            var serverTaskProcessExecutionId = await serverTaskProcessExecutionDocumentStore.AllocateId(cancellationToken);
            serverTaskProcessExecution = new ServerTaskProcessExecution(serverTaskProcessExecutionId, spaceId, serverTaskId, new ProcessExecutionId());
            // The record is added before the command is created, so a later resume can find it
            // with Find.
            await serverTaskProcessExecutionDocumentStore.Add(serverTaskProcessExecution, cancellationToken);
            return serverTaskProcessExecution;
        }

        private async Task<StartExecutionCommand> CreateStartExecutionCommand(CancellationToken cancellationToken, ServerTask serverTask, Instant startTime, ActivityTraceId activityTraceId, ActivitySpanId activitySpanId, ProcessExecutionId processExecutionId)
        {
            var serverTaskId = serverTask.Id.ToServerTaskId();
            // A task without a space id throws here before the scope is opened.
            var spaceId = serverTask.SpaceId ?? throw new InvalidOperationException("Space ID expected");
            // The child scope is tagged for this task and space, and it is disposed asynchronously
            // after the factory has produced the command.
            await using var workScope = lifetimeScope.BeginLifetimeScopeForServerTask(MatchingScopeLifetimeTags.OctopusTaskScope, serverTaskId, spaceId, _ => { });
            
            var executor = workScope.Resolve<IUnitOfWorkExecutor>();
            // The factory is resolved and run inside a unit of work labelled
            // "CreateStartExecutionCommand", and it receives the start time, trace and span ids,
            // and process execution id.
            return await executor.Execute<StartExecutionCommandFactory, StartExecutionCommand>(async (factory, ct) => await factory.Create(serverTask, startTime, activityTraceId, activitySpanId, ct, processExecutionId), cancellationToken, "CreateStartExecutionCommand");
        }

    }
}
