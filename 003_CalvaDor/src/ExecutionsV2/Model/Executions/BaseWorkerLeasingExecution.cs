/*
 * Base for the completable dispatcher execution that leases a worker; subclasses expose the worker
 * and the execution that releases it.
 */
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public abstract class BaseWorkerLeasingExecution : CompletableGenericExecution<DispatcherExecutionProps>
    {
        public delegate BaseWorkerLeasingExecution Factory();
        
        protected BaseWorkerLeasingExecution(WorkerLeasingExecutionId id)
        {
            Id = id;
        }

        public WorkerLeasingExecutionId Id { get; private set; }

        /// <summary>
        /// Only subclasses set this flag, recording whether a package worker is in use.
        /// </summary>
        public bool IsUsingPackageWorker { get; protected set; }
        public byte[] DataVersion { get; private set; }


        public abstract BaseWorkerReleasingExecution GetWorkerReleasingExecution();
        public abstract ExecutionsWorker GetWorkerOrThrow();
    }
}
