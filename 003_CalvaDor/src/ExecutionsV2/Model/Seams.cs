/*
 * Gathers the execution pipeline and the strategies, factories and providers an execution run
 * depends on into one object, so they can be passed around and replaced together. The constructor
 * stores each argument as given, with no null checks, and every property returns the stored
 * instance unchanged. Only the cancellation factory is kept private. Callers reach it through
 * GetExecutionCancellation, which builds a cancellation from the cancelling flag and token
 * supplied on that call.
 */
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using System.Threading;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.V2;

namespace CalvaDor.ExecutionsV2.Model
{
    public class Seams
    {
        /// <summary>
        /// Held as a delegate so that each cancellation is built from per-call values; no
        /// cancellation instance is stored on this object.
        /// </summary>
        readonly IExecutionCancellation.Factory executionCancellationFactory;

        /// <summary>
        /// Takes thirteen dependencies. Twelve become public read-only properties, and the
        /// cancellation factory stays private behind GetExecutionCancellation.
        /// </summary>
        public Seams(
            ExecutionPipeline executionPipeline,
            IExecutionCancellation.Factory executionCancellationFactory,
            IExecutionUpdatingStrategy executionUpdatingStrategy,
            IExecutionPlannerFactory executionPlannerFactory,
            IExecutionTaskControllerServicePropsFactory executionTaskControllerServicePropsFactory,
            IStepExecutionPropsFactory stepExecutionPropsFactory,
            IExecutionTaskControllerServiceFactory executionTaskControllerServiceFactory,
            IProcessExecutionPauserFactory processExecutionPauserFactory,
            IExecutionPlanPersistenceStrategy executionPlanPersistenceStrategy,
            IExecutionCompletionStrategy executionCompletionStrategy,
            IWorkerLeasesProvider workerLeasesProvider,
            IReleasePackageLocksOnWorkerStrategy releasePackageLocksOnWorkerStrategy,
            IDischargePackageWorkerStrategy dischargePackageWorkerStrategy)
        {
            this.executionCancellationFactory = executionCancellationFactory;
            ExecutionPipeline = executionPipeline;
            ExecutionUpdatingStrategy = executionUpdatingStrategy;
            ExecutionPlannerFactory = executionPlannerFactory;
            ExecutionTaskControllerServicePropsFactory = executionTaskControllerServicePropsFactory;
            StepExecutionPropsFactory = stepExecutionPropsFactory;
            ExecutionTaskControllerServiceFactory = executionTaskControllerServiceFactory;
            ProcessExecutionPauserFactory = processExecutionPauserFactory;
            ExecutionPlanPersistenceStrategy = executionPlanPersistenceStrategy;
            ExecutionCompletionStrategy = executionCompletionStrategy;
            WorkerLeasesProvider = workerLeasesProvider;
            ReleasePackageLocksOnWorkerStrategy = releasePackageLocksOnWorkerStrategy;
            DischargePackageWorkerStrategy = dischargePackageWorkerStrategy;
        }

        public ExecutionPipeline ExecutionPipeline { get; }
        public IExecutionUpdatingStrategy ExecutionUpdatingStrategy { get; }
        public IExecutionPlannerFactory ExecutionPlannerFactory { get; }
        public IExecutionTaskControllerServicePropsFactory ExecutionTaskControllerServicePropsFactory { get; }
        public IStepExecutionPropsFactory StepExecutionPropsFactory { get; }
        public IExecutionTaskControllerServiceFactory ExecutionTaskControllerServiceFactory { get; }
        public IProcessExecutionPauserFactory ProcessExecutionPauserFactory { get; }
        public IExecutionPlanPersistenceStrategy ExecutionPlanPersistenceStrategy { get; }
        public IExecutionCompletionStrategy ExecutionCompletionStrategy { get; }
        public IWorkerLeasesProvider WorkerLeasesProvider { get; }
        public IReleasePackageLocksOnWorkerStrategy ReleasePackageLocksOnWorkerStrategy { get; }
        public IDischargePackageWorkerStrategy DischargePackageWorkerStrategy { get; }

        /// <summary>
        /// Forwards both arguments straight to the factory delegate and returns its result. Each
        /// call invokes the factory again, and nothing is cached here, so for example
        /// GetExecutionCancellation(true, token) returns whatever the factory builds for a
        /// cancelling run on that token.
        /// </summary>
        public IExecutionCancellation GetExecutionCancellation(bool isCancelling, CancellationToken operationCancellationToken)
        {
            return executionCancellationFactory(isCancelling, operationCancellationToken);
        }
    }
}
