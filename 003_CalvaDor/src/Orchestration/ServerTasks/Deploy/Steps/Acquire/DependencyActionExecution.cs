/*
 * Tracks acquiring one action's dependency across the machines that need it, pausing whenever a
 * worker must be leased and resuming when the lease event arrives. Create wraps each machine from
 * the before-leasing description in a MachineRequiringPackageExecution. Execute then runs the
 * incomplete ones in order, handing them a shared worker dictionary and machine list to fill. When
 * one returns a LeaseWorkerSideEffect, Execute returns it at once. Handle takes the matching
 * WorkerLeasedSuccessfullyServiceBusEvent, finishes that machine and calls Execute again. Once
 * every machine is processed, a result matching the dependency kind is built and GetResult may be
 * called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.Workers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public class DependencyActionExecution
    {
        /// <summary>
        /// All state lives in properties that this constructor can restore, so Json.NET can rebuild
        /// an instance that is part-way through leasing.
        /// </summary>
        [JsonConstructor]
        DependencyActionExecution(
            bool isComplete,
            bool isRequiredOnServer,
            DependencyRequiredByActionBeforeLeasing dependencyRequiredByActionBeforeLeasing,
            List<MachineRequiringPackageExecution> machineRequiringPackageExecutions,
            List<MachineRequiringPackage> machinesRequiringPackage,
            Dictionary<string, MachineRequiringPackage> workersRequiringPackageByWorkerId,
            DependencyRequiredByAction? result
        )
        {
            IsComplete = isComplete;
            IsRequiredOnServer = isRequiredOnServer;
            DependencyRequiredByActionBeforeLeasing = dependencyRequiredByActionBeforeLeasing;
            MachineRequiringPackageExecutions = machineRequiringPackageExecutions;
            MachinesRequiringPackage = machinesRequiringPackage;
            WorkersRequiringPackageByWorkerId = workersRequiringPackageByWorkerId;
            Result = result;
        }

        /// <summary>
        /// Set to true only by Execute, after every machine execution has run and either Result is
        /// built or the package turned out to be needed nowhere.
        /// </summary>
        public bool IsComplete { get; private set; }

        /// <summary>
        /// A sticky flag that is ORed with each machine execution's GetResult, so one machine that
        /// had no usable worker makes it true for good.
        /// </summary>
        public bool IsRequiredOnServer { get; private set; }

        public DependencyRequiredByActionBeforeLeasing DependencyRequiredByActionBeforeLeasing { get; private set; }

        /// <summary>
        /// Holds one entry per element of RequiredOnMachines, in the same order; Handle relies on
        /// that order to find the execution waiting on a lease.
        /// </summary>
        public List<MachineRequiringPackageExecution> MachineRequiringPackageExecutions { get; private set; }

        /// <summary>
        /// Filled by machine executions that name a machine directly rather than asking for a
        /// worker lease.
        /// </summary>
        public List<MachineRequiringPackage> MachinesRequiringPackage { get; private set; }

        /// <summary>
        /// Filled by machine executions with one entry per worker id, so several targets served by
        /// the same worker share one MachineRequiringPackage.
        /// </summary>
        public Dictionary<string, MachineRequiringPackage> WorkersRequiringPackageByWorkerId { get; private set; }

        /// <summary>
        /// Stays null until Execute builds it for the dependency kind.
        /// </summary>
        public DependencyRequiredByAction? Result { get; private set; }

        public static DependencyActionExecution Create(DependencyRequiredByActionBeforeLeasing beforeLeasing)
        {
            // Each machine starts incomplete, and nothing is leased or added until Execute runs.
            var machineRequiringPackageExecutions = beforeLeasing.RequiredOnMachines.Select(MachineRequiringPackageExecution.Create).ToList();

            return new DependencyActionExecution(
                false,
                false,
                beforeLeasing,
                machineRequiringPackageExecutions,
                new List<MachineRequiringPackage>(),
                new Dictionary<string, MachineRequiringPackage>(),
                null
            );
        }

        public async Task<LeaseWorkerSideEffect?> Execute(
            ITaskLog taskLog,
            ProcessExecutionId processExecutionId,
            StepExecutionId stepExecutionId,
            MultiPackageStaticWorkerPoolLeaseKeyFeatureToggle multiPackageStaticWorkerPoolLeaseKeyFeature,
            IResilientWorkerLeaserExecutor resilientWorkerLeaserExecutor,
            CancellationToken cancellationToken)
        {
            // Skips executions that have already finished, so a call after Handle resumes at the
            // first pending machine. For example, with machines A (a lease request) and B, the
            // first call stops at A with a side effect, and after Handle completes A the next call
            // goes on to B.
            foreach (var machineRequiringPackageExecution in MachineRequiringPackageExecutions.Where(mrpe => !mrpe.IsComplete))
            {
                var workerSideEffects = await machineRequiringPackageExecution.Execute(
                    DependencyRequiredByActionBeforeLeasing,
                    processExecutionId,
                    stepExecutionId,
                    taskLog,
                    WorkersRequiringPackageByWorkerId,
                    MachinesRequiringPackage,
                    multiPackageStaticWorkerPoolLeaseKeyFeature,
                    resilientWorkerLeaserExecutor,
                    cancellationToken);

                // A lease must be requested before this machine can proceed, so the side effect
                // goes back unchanged and the remaining machines, and IsComplete, wait for a later
                // call.
                if (workerSideEffects is not null)
                    return workerSideEffects;

                IsRequiredOnServer |= machineRequiringPackageExecution.GetResult();
            }

            // Worker entries come first, then the machines named directly; the same list feeds
            // both result kinds that carry machines.
            var allMachines = WorkersRequiringPackageByWorkerId.Values.ToList().Concat(MachinesRequiringPackage).ToList();

            if (DependencyRequiredByActionBeforeLeasing is PackageRequiredByActionBeforeLeasing pkgIndependencyRequiredByActionBeforeLeasing)
            {
                // True only when there is at least one machine and the before-leasing description
                // allows downloading to machines.
                var mightAcquireOnMachines = allMachines.Any() && pkgIndependencyRequiredByActionBeforeLeasing.MightDownloadToMachines;

                // Nothing needs the package anywhere, so execution finishes without building a
                // PackageRequiredByAction.
                if (IsRequiredOnServer == false && !allMachines.Any())
                {
                    IsComplete = true;
                    return null;
                }

                var result = new PackageRequiredByAction(
                    pkgIndependencyRequiredByActionBeforeLeasing.ActionPackageReference,
                    pkgIndependencyRequiredByActionBeforeLeasing.PackageIdentity,
                    mightAcquireOnMachines,
                    IsRequiredOnServer,
                    pkgIndependencyRequiredByActionBeforeLeasing.IsRawScripting,
                    allMachines
                );

                Result = result;
            }
            else if (DependencyRequiredByActionBeforeLeasing is NoPackageRequiredByActionBeforeLeasing noPackageRequiredByActionBeforeLeasing)
            {
                // A dependency without a package acquires nothing: both flags are false and the
                // machine list is empty, whatever the machine executions found.
                var result = new PackageRequiredByAction(
                    noPackageRequiredByActionBeforeLeasing.ActionPackageReference,
                    noPackageRequiredByActionBeforeLeasing.Identifier,
                    false,
                    false,
                    noPackageRequiredByActionBeforeLeasing.IsRawScripting,
                    Array.Empty<MachineRequiringPackage>()
                );

                Result = result;
            }
            else if (DependencyRequiredByActionBeforeLeasing is GitResourceRequiredByActionBeforeLeasing gitResourceRequiredByActionBeforeLeasing)
            {
                var result = new GitResourceRequiredByAction(
                    gitResourceRequiredByActionBeforeLeasing.ActionPackageReference,
                    gitResourceRequiredByActionBeforeLeasing.Identifier,
                    IsRequiredOnServer,
                    allMachines
                );

                Result = result;
            }
            else
            {
                // Any other dependency kind stops execution here and leaves IsComplete false.
                throw new ArgumentException("Unexpected type");
            }

            IsComplete = true;

            return null;
        }

        public async Task<LeaseWorkerSideEffect?> Handle(
            WorkerLeasedSuccessfullyServiceBusEvent workerLeasedEvent,
            ITaskLog taskLog,
            ProcessExecutionId processExecutionId,
            StepExecutionId stepExecutionId,
            MultiPackageStaticWorkerPoolLeaseKeyFeatureToggle multiPackageStaticWorkerPoolLeaseKeyFeature,
            IResilientWorkerLeaserExecutor resilientWorkerLeaserExecutor,
            CancellationToken cancellationToken
        )
        {
            // The execution awaiting this event is the first incomplete one, because Execute stops
            // at the first machine that returns a side effect; First throws if none is pending.
            var nextUnprocessedMachineRequiringPackageExecution = MachineRequiringPackageExecutions.First(mrpe => !mrpe.IsComplete);
            nextUnprocessedMachineRequiringPackageExecution.Handle(
                workerLeasedEvent,
                DependencyRequiredByActionBeforeLeasing,
                taskLog,
                WorkersRequiringPackageByWorkerId,
                resilientWorkerLeaserExecutor,
                MachinesRequiringPackage,
                multiPackageStaticWorkerPoolLeaseKeyFeature,
                cancellationToken);

            // Folds in whether the handled machine ended up needing the server, then resumes
            // Execute using the process and step ids carried by the event.
            IsRequiredOnServer |= nextUnprocessedMachineRequiringPackageExecution.GetResult();
            return await Execute(taskLog, workerLeasedEvent.ProcessExecutionId, workerLeasedEvent.StepExecutionId, multiPackageStaticWorkerPoolLeaseKeyFeature, resilientWorkerLeaserExecutor, cancellationToken);
        }

        public DependencyRequiredByAction GetResult()
        {
            // Reading Result before Execute has finished is refused, so callers must wait until
            // IsComplete is true.
            if (!IsComplete)
            {
                throw new InvalidOperationException("Cannot get result unti execution has completed.");
            }

            return Result!;
        }
    }
}
