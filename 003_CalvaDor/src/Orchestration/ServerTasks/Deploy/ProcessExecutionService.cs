/*
 * Builds a ProcessExecution for the current server task and runs it under a new root tracing
 * activity. CreateAndStartProcessExecution loads the server task, space, project and stored
 * interruptions, each through its own unit of work. It then combines them with the execution plan,
 * the current clock instant, the logging services and freshly generated trace and span ids. The
 * same trace and span ids go both to the execution and to the root activity. A failed outcome is
 * turned back into an exception for the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer;
using Octopus.Core.ExecutionsV2.ServerTasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.ServerTasks;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.TinyTypes;
using ProjectId = CalvaDor.MessageContracts.Features.Projects.ProjectId;
using SpaceId = CalvaDor.MessageContracts.Features.Spaces.SpaceId;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    /// <summary>
    /// Holds everything supplied at construction. Each call to CreateAndStartProcessExecution reads
    /// these fields and creates a new ProcessExecution, so an instance is bound to one plan and one
    /// task context.
    /// </summary>
    public class ProcessExecutionService
    {
        /// <summary>
        /// Supplies the space and project ids used for the lookups, and is also handed whole to the
        /// execution.
        /// </summary>
        ExecutionPlan executionPlan;
        /// <summary>
        /// Its TaskId both selects the server task to load and becomes the execution's server task
        /// id.
        /// </summary>
        ITaskContext task;
        ITaskLogFactory taskLogFactory;
        IUnitOfWorkExecutor unitOfWorkExecutor;
        ITaskLog taskLog;
        IClock clock;
        
        public ProcessExecutionService(ExecutionPlan plan,
                                       ITaskContext task,
                                       ITaskLogFactory taskLogFactory,
                                       IUnitOfWorkExecutor unitOfWorkExecutor,
                                       ITaskLog taskLog,
                                       IClock clock)
        {
            this.executionPlan = plan;
            this.task = task;
            this.taskLogFactory = taskLogFactory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.taskLog = taskLog;
            this.clock = clock;
        }

        public async Task CreateAndStartProcessExecution(ProcessExecutionProps processExecutionProps, CancellationToken cancellationToken)
        {
            // The loads run one after another, each awaited before the next. The server task must
            // come first because its id keys the interruption lookup below.
            var serverTask = await GetServerTask(cancellationToken);
            var space = await GetSpace(executionPlan.Execution.SpaceId, cancellationToken);
            var project = await GetProject(executionPlan.Execution.ProjectId, cancellationToken);
            // Captured once and passed in as the execution's creation time; the root activity
            // later reads it back through processExecution.Created.
            var now = clock.GetCurrentInstant();
            var interruptions = await GetInterruptions(serverTask.Id.ToServerTaskId(), cancellationToken);
            // These are random W3C ids. The execution keeps them, and the root activity is started
            // with their hex forms, so both carry the same trace and span.
            var traceId = ActivityTraceId.CreateRandom();
            var spanId = ActivitySpanId.CreateRandom();
            
            // The space and project names come from the loaded documents, while the space id comes
            // from the plan, and the correlation id is read from the loaded server task.
            var processExecution = new ProcessExecution(new ProcessExecutionId(),
                                                        serverTask.Description,
                                                        now,
                                                        task.TaskId.ToServerTaskId(),
                                                        executionPlan.Execution.SpaceId,
                                                        space.Name,
                                                        project.Name,
                                                        serverTask.GetCorrelationId(),
                                                        traceId,
                                                        spanId,
                                                        executionPlan,
                                                        taskLogFactory,
                                                        taskLog,
                                                        interruptions);
            // The root activity is disposed when this block exits, whether Start returns normally
            // or the outcome error is thrown, so it covers the whole run. It is tagged with the V1
            // execution pipeline.
            using (var rootActivity = Octopus.Core.ExecutionsV2.ProcessExecutionActivitySource.StartNewRootActivity(traceId.ToHexString(),
                                                                                                                   spanId.ToHexString(),
                                                                                                                   processExecution.Created,
                                                                                                                   processExecution.Id,
                                                                                                                   processExecution.ServerTaskId,
                                                                                                                   Core.Model.ServerTasks.ExecutionPipeline.V1))
            {
                // Errors reported through the outcome are rethrown inside the using block, so the
                // activity is still open when the exception is raised.
                var executionOutcome = await processExecution.Start(processExecutionProps, cancellationToken);
                if (executionOutcome.HasError)
                {
                    // ExecutionError is treated as non-null whenever HasError is true.
                    throw executionOutcome.ExecutionError!.GetKnownExecutionException();
                }
            }
        }

        private async Task<Core.Model.Spaces.Space> GetSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            // Resolves an IReadOnlyDocumentStore for spaces through the unit of work executor and
            // reads the document by its string id. The last argument names the unit of work after
            // this class and method.
            return await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<Core.Model.Spaces.Space, string>, Core.Model.Spaces.Space>(async (spaceDocumentStore, ct) =>
                                                                                                                                           {
                                                                                                                                               return await spaceDocumentStore.GetAsync(spaceId.Value, ct);
                                                                                                                                           }, cancellationToken,
                                                                                                                                       nameof(ProcessExecutionService) + "." + nameof(GetSpace));
        }
        
        /// <summary>
        /// Follows the same pattern as GetSpace, here for the project document keyed by the plan's
        /// project id.
        /// </summary>
        private async Task<Project> GetProject(ProjectId projectId, CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<Project, string>, Project>(async (projectDocumentStore, ct) =>
                                                                                                       {
                                                                                                           return await projectDocumentStore.GetAsync(projectId.Value, ct);
                                                                                                       }, cancellationToken,
                                                                                                   nameof(ProcessExecutionService) + "." + nameof(GetProject));
        }

        private async Task<ServerTask> GetServerTask(CancellationToken cancellationToken)
        {
            // Loads the server task by the task context's id rather than by anything in the plan.
            return await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<ServerTask, string>, ServerTask>(async (serverTaskDocumentStore, ct) =>
                                                                                                             {
                                                                                                                 return await serverTaskDocumentStore.GetAsync(task.TaskId, ct);
                                                                                                             }, cancellationToken, nameof(ProcessExecutionService) + "." + nameof(GetServerTask));
        }

        private async Task<IList<ExecutionsBaseInterruption>> GetInterruptions(ServerTaskId serverTaskId, CancellationToken cancellationToken)
        {
            // Fetches the interruption DTOs stored for the server task and maps each one to the
            // domain interruption type.
            return await unitOfWorkExecutor.Execute<IInterruptionDtoRepository, IList<ExecutionsBaseInterruption>>(async (interruptionRepository, ct) =>
                                      {
                                          var interruptions = await interruptionRepository.GetInterruptionsForServerTask(serverTaskId, ct);
                                          // ToList materializes the mapped list while the unit of
                                          // work is still active, before its result is returned.
                                          return interruptions.Select(MapFromExecutionsInterruptionDtoToExecutionsInterruption.Map).ToList();
                                      }, cancellationToken, nameof(ProcessExecutionService) + "." + nameof(GetInterruptions));
        }
    }
}
