/*
 * Tracks the leasing work for one action's dependency, which may be a package, a Git resource or
 * nothing, and folds the results into lists of machines and workers that need it. Execute works
 * through the unfinished per-machine executions in order and stops at the first one that errors or
 * is still executing. Handle resumes after a worker-leased event: it updates the matching machine
 * execution, then calls Execute again for the rest. The per-machine executions receive the two
 * machine lists and share them with this class, which also keeps the IsRequiredOnServer flag.
 * CalculateExecutionsDependencyRequiredByAction turns the gathered state into the final dependency
 * description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.Workers;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing
{
    public class ExecutionsDependencyActionExecution
    {
        public ExecutionsDependencyActionExecution(ExecutionsDependencyActionExecutionId id, bool isComplete, bool isRequiredOnServer, ExecutionsPackageRequiredByActionBeforeLeasing? packageDependency, ExecutionsGitResourceRequiredByActionBeforeLeasing? gitResourceDependency, ExecutionsNoPackageRequiredByActionBeforeLeasing? noPackageDependency, List<ExecutionsMachineRequiringPackageExecution> machineRequiringPackageExecutions, List<MachineRequiringPackage> machinesRequiringPackage, List<MachineRequiringPackage> workersRequiringPackages)
        {
            Id = id;
            IsComplete = isComplete;
            IsRequiredOnServer = isRequiredOnServer;
            PackageDependency = packageDependency;
            GitResourceDependency = gitResourceDependency;
            NoPackageDependency = noPackageDependency;
            MachineRequiringPackageExecutions = machineRequiringPackageExecutions;
            MachinesRequiringPackage = machinesRequiringPackage;
            WorkersRequiringPackages = workersRequiringPackages;
        }

        public ExecutionsDependencyActionExecutionId Id { get; private set; }
        public byte[]? DataVersion { get; private set; }
        public bool IsComplete { get; private set; }
        public bool IsRequiredOnServer { get; private set; }
        public ExecutionsPackageRequiredByActionBeforeLeasing? PackageDependency { get; private set; }
        public ExecutionsGitResourceRequiredByActionBeforeLeasing? GitResourceDependency { get; private set; }
        public ExecutionsNoPackageRequiredByActionBeforeLeasing? NoPackageDependency { get; private set; }

        /// <summary>
        /// One leasing execution for each entry in the dependency's RequiredOnMachines, built by
        /// Create.
        /// </summary>
        public List<ExecutionsMachineRequiringPackageExecution> MachineRequiringPackageExecutions { get; private set; }
        public List<MachineRequiringPackage> MachinesRequiringPackage { get; private set; }
        /// <summary>
        /// Holds one entry per destination machine id, because UpdateWorkerListWithLeasingResult
        /// merges repeats instead of adding them again.
        /// </summary>
        public List<MachineRequiringPackage> WorkersRequiringPackages { get; private set; }
        
        /// <summary>
        /// Create sets at most one of the three typed properties, so this returns whichever is
        /// non-null. When all three are null, the result is null.
        /// </summary>
        ExecutionsDependencyRequiredByActionBeforeLeasing DependencyRequiredByActionBeforeLeasing 
        {
            get => PackageDependency ?? GitResourceDependency ?? (ExecutionsDependencyRequiredByActionBeforeLeasing?)NoPackageDependency!;
        }

        public static ExecutionsDependencyActionExecution Create(ExecutionsDependencyRequiredByActionBeforeLeasing beforeLeasing)
        {
            // Each as-cast yields null unless the argument has that type, so the dependency lands
            // in the matching typed property. The new execution starts incomplete, not required on
            // the server, and with empty machine and worker lists.
            var packageRequiredByAction = new ExecutionsDependencyActionExecution(new ExecutionsDependencyActionExecutionId(), false, false, beforeLeasing as ExecutionsPackageRequiredByActionBeforeLeasing, beforeLeasing as ExecutionsGitResourceRequiredByActionBeforeLeasing, beforeLeasing as ExecutionsNoPackageRequiredByActionBeforeLeasing, beforeLeasing.RequiredOnMachines.Select(ExecutionsMachineRequiringPackageExecution.Create).ToList(), new List<MachineRequiringPackage>(), new List<MachineRequiringPackage>());

            return packageRequiredByAction;
        }
        
        public async Task<ExecutionOutcome> Execute(ITaskLog taskLog, ProcessExecutionId processExecutionId, StepExecutionId stepExecutionId, IWorkerLeaserExecutor workerLeaserExecutor, IPackageWorkerLeasingExecutor packageWorkerLeasingExecutor, CancellationToken cancellationToken)
        {
            var resultOutcome = ExecutionOutcome.Complete();
            // Executions that are already complete are skipped, so a second call resumes at the
            // first unfinished machine.
            foreach (var mrpe in MachineRequiringPackageExecutions.Where(mrpe => !mrpe.IsComplete))
            {
                var beginLeasingExecutionResult = await mrpe.Execute(DependencyRequiredByActionBeforeLeasing, processExecutionId, stepExecutionId, taskLog, WorkersRequiringPackages, MachinesRequiringPackage, workerLeaserExecutor, Id, packageWorkerLeasingExecutor, cancellationToken);
                // An error, or a machine still executing, stops the loop at once. IsComplete stays
                // false and later machines are not started.
                if (beginLeasingExecutionResult.ExecutionOutcome.HasError || beginLeasingExecutionResult.ExecutionOutcome.Status == ExecutionStatus.Executing)
                {
                    return beginLeasingExecutionResult.ExecutionOutcome;
                }

                // OR-accumulates: once any machine reports the dependency is needed on the server,
                // the flag stays true.
                IsRequiredOnServer |= beginLeasingExecutionResult.IsRequiredOnServer;
                if (beginLeasingExecutionResult.MachineRequiringPackage != null)
                {
                    MachinesRequiringPackage.Add(beginLeasingExecutionResult.MachineRequiringPackage);
                    
                }
                UpdateWorkerListWithLeasingResult(beginLeasingExecutionResult);
                // Only the last machine's outcome is kept. If nothing was incomplete, the Complete
                // outcome from the start is returned.
                resultOutcome = beginLeasingExecutionResult.ExecutionOutcome;
            }
            
            // Reached only when every remaining execution ended without an error and without still
            // executing.
            IsComplete = true;
            return resultOutcome;
        }

        public async Task<ExecutionOutcome> Handle(PackageWorkerLeasedSuccessfullyServiceBusEvent packageWorkerLeasedEvent, ITaskLog taskLog, IWorkerLeaserExecutor workerLeaserExecutor, IPackageWorkerLeasingExecutor packageWorkerLeasingExecutor, CancellationToken cancellationToken)
        {
            // The event carries the id of the machine execution it answers. An unknown id gives a
            // failed outcome, not an exception.
            var mrpe = MachineRequiringPackageExecutions.FirstOrDefault(mrpe => packageWorkerLeasedEvent.ExecutionsMachineRequiringPackageExecutionId == mrpe.Id);
            if (mrpe == null)
            {
                return ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError($"Unable to find MachineRequiringPackageExecution with Id: {packageWorkerLeasedEvent.ExecutionsMachineRequiringPackageExecutionId}"));
            }
            
            var beginLeasingExecutionResult = mrpe.Handle(packageWorkerLeasedEvent, DependencyRequiredByActionBeforeLeasing, taskLog, workerLeaserExecutor, MachinesRequiringPackage, cancellationToken);
            if (beginLeasingExecutionResult.ExecutionOutcome.HasError)
            {
                return beginLeasingExecutionResult.ExecutionOutcome;
            }

            UpdateWorkerListWithLeasingResult(beginLeasingExecutionResult);
            IsRequiredOnServer |= beginLeasingExecutionResult.IsRequiredOnServer;
            // Still executing means this machine is not done, so the remaining machines are left
            // for a later call.
            if (beginLeasingExecutionResult.ExecutionOutcome.Status == ExecutionStatus.Executing)
            {
                return beginLeasingExecutionResult.ExecutionOutcome;
            }

            // Continues with the remaining incomplete machines, using the process and step ids
            // carried by the event.
            return await Execute(taskLog, packageWorkerLeasedEvent.ProcessExecutionId, packageWorkerLeasedEvent.StepExecutionId, workerLeaserExecutor, packageWorkerLeasingExecutor, cancellationToken);
        }
        
        /// <summary>
        /// Keeps WorkersRequiringPackages to one entry per destination machine id. Example: two
        /// results both naming worker W, one with contexts {A} and one with {B}, leave a single W
        /// entry whose InContextOf is {A, B}.
        /// </summary>
        void UpdateWorkerListWithLeasingResult(ExecutionsMachineRequiringPackageExecutionResult executionOutcomeResult)
        {
            if (executionOutcomeResult.WorkerRequiringPackage == null)
            {
                return;
            }
            
            var matchingMachineRequiringPackage = WorkersRequiringPackages.FirstOrDefault(x => x.DestinationMachine.Id == executionOutcomeResult.WorkerRequiringPackage.DestinationMachine.Id);
                
            // Request for for Worker is being actioned for the first time, but shares the same source machine with other requests.
            // So just store reference to WorkersRequiringPackage
            if (matchingMachineRequiringPackage == null) 
            {
                WorkersRequiringPackages.Add(executionOutcomeResult.WorkerRequiringPackage);
            }
            else // Request for Worker already exists, just union the contexts of each.
            {
                matchingMachineRequiringPackage.InContextOf.UnionWith(executionOutcomeResult.WorkerRequiringPackage.InContextOf);
            }
        }
        
        /// <summary>
        /// Reads the lists and the server flag gathered by Execute and Handle.
        /// </summary>
        public ExecutionsDependencyRequiredByActionResult CalculateExecutionsDependencyRequiredByAction()
        {
            // Workers come first in the combined list, followed by deployment targets.
            var MachineRequiringPackages = WorkersRequiringPackages.Concat(MachinesRequiringPackage).ToList();
            ExecutionsDependencyRequiredByAction? executionsDependencyRequiredByAction = null;
            var executionOutcome = ExecutionOutcome.Complete();
            
            if (DependencyRequiredByActionBeforeLeasing is ExecutionsPackageRequiredByActionBeforeLeasing packageDependency)
            {
                //the package is not required
                if (!IsRequiredOnServer && !MachineRequiringPackages.Any())
                {
                    // With no server need and no machines, the result has a Complete outcome and
                    // no dependency.
                    return new ExecutionsDependencyRequiredByActionResult(executionOutcome);
                }
                // Example: one machine in the list and MightDownloadToMachines true gives true. An
                // empty list or a false flag gives false.
                var downloadOnDeploymentTarget = MachineRequiringPackages.Any() && packageDependency.MightDownloadToMachines; 
                executionsDependencyRequiredByAction = new ExecutionsPackageRequiredByAction(packageDependency.ActionPackageReference, packageDependency.PackageIdentity, downloadOnDeploymentTarget, IsRequiredOnServer,
                    packageDependency.IsRawScripting, MachineRequiringPackages);
            }
            else if (DependencyRequiredByActionBeforeLeasing is ExecutionsNoPackageRequiredByActionBeforeLeasing noPackageDependency)
            {
                //No nothing required
                executionsDependencyRequiredByAction = new ExecutionsPackageRequiredByAction(noPackageDependency.ActionPackageReference, noPackageDependency.Identifier, false, false, noPackageDependency.IsRawScripting, []);
            }
            else if (DependencyRequiredByActionBeforeLeasing is ExecutionsGitResourceRequiredByActionBeforeLeasing gitDependency)
            {
                // Only the reference, identifier, server flag and combined machine list are passed
                // for a Git resource.
                executionsDependencyRequiredByAction = new ExecutionsGitResourceRequiredByAction(gitDependency.ActionPackageReference, gitDependency.Identifier, IsRequiredOnServer, MachineRequiringPackages);
            }
            else
            {
                // Reached when none of the typed properties matches, including when all are null.
                // The result then has a failed outcome and no dependency.
                executionOutcome = ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError("Unexpected type"));
            }
            
            return new ExecutionsDependencyRequiredByActionResult(executionOutcome, executionsDependencyRequiredByAction); 
        }
    }
}
