/*
 * Handles a server-task resumed event for tasks on the V2Resilient pipeline. It looks up the
 * process execution already recorded for that task and builds a ResumeExecutionCommand inside a
 * unit of work scoped to the task. It then sends the command on the core service bus. Tasks on
 * other pipelines pass through without any work.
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
    public class WhenAServerTaskResumesResumeAnExistingProcessExecution(
        ILifetimeScope lifetimeScope,
        ICoreServiceBus coreServiceBus,
        IClock clock,
        IDocumentStore<ServerTaskProcessExecution, ServerTaskProcessExecutionId> serverTaskProcessExecutionDocumentStore)
        : IHandleDomainEvent<ServerTaskResumedDomainEvent>
    {
        private readonly ILifetimeScope lifetimeScope = lifetimeScope;
        private readonly ICoreServiceBus coreServiceBus = coreServiceBus;
        private readonly IClock clock = clock;
        private readonly IDocumentStore<ServerTaskProcessExecution, ServerTaskProcessExecutionId> serverTaskProcessExecutionDocumentStore = serverTaskProcessExecutionDocumentStore;

        public async Task Handle(ServerTaskResumedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            var serverTask = domainEvent.ServerTask;
            // Only V2Resilient tasks are resumed through the service bus; the handler does nothing
            // for any other pipeline.
            if (serverTask.ExecutionPipeline == ExecutionPipeline.V2Resilient)
            {
                // Fresh random trace and span ids start a new activity for this handling, and that
                // activity is linked to the current one. These ids are not put into the resume
                // command.
                var activitySpanId = ActivitySpanId.CreateRandom();
                var activityTraceId = ActivityTraceId.CreateRandom();
                var currentInstant = clock.GetCurrentInstant();
                // Disposing the returned activity at the end of the block ends the span after the
                // command has been sent.
                using var _ = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(activityTraceId, activitySpanId, "Handle ServerTaskResumedDomainEvent", currentInstant);
                // The process execution id is read from the stored record, so the resume command
                // targets the same execution that the start handler recorded.
                var serverTaskProcessExecution = await GetServerTaskProcessExecution(serverTask, cancellationToken);
                
                // The null-forgiving operator assumes the stored record already has a
                // ProcessExecutionId.
                var command = await CreateResumeExecutionCommand(cancellationToken, serverTask, currentInstant, serverTaskProcessExecution.ProcessExecutionId!);
                await coreServiceBus.Send(command, cancellationToken);
            }
        }
        
        /// <summary>
        /// Find is used here rather than FindOrDefault, because resuming expects the record created
        /// at start.
        /// </summary>
        private async Task<ServerTaskProcessExecution> GetServerTaskProcessExecution(ServerTask serverTask, CancellationToken cancellationToken)
            => await serverTaskProcessExecutionDocumentStore.Find(serverTask.Id.ToServerTaskId(), cancellationToken);
        
        private async Task<ResumeExecutionCommand> CreateResumeExecutionCommand(CancellationToken cancellationToken, ServerTask serverTask, Instant resumeTime, ProcessExecutionId processExecutionId)
        {
            var serverTaskId = serverTask.Id.ToServerTaskId();
            // A task without a space id throws before any scope is opened.
            var spaceId = serverTask.SpaceId ?? throw new InvalidOperationException("Space ID expected");
            // The child scope is tagged for this server task and space, and it is disposed
            // asynchronously once the factory's result has been returned.
            await using var workScope = lifetimeScope.BeginLifetimeScopeForServerTask(MatchingScopeLifetimeTags.OctopusTaskScope, serverTaskId, spaceId, _ => { });
            
            var executor = workScope.Resolve<IUnitOfWorkExecutor>();
            // The factory is resolved and run inside the unit of work under the
            // "CreateResumeExecutionCommand" label, which receives the resume time and the
            // existing process execution id.
            return await executor.Execute<ResumeExecutionCommandFactory, ResumeExecutionCommand>(async (factory, ct) => await factory.Create(serverTask, resumeTime, spaceId, ct, processExecutionId), cancellationToken, "CreateResumeExecutionCommand");
        }
    }
}
