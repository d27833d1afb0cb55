/*
 * Holds what the installer is given at construction: the task context, a process-wide mutex, a
 * log, the execution target, and the list of tool package versions to work with.
 */
using System.Collections.Generic;
using Octopus.Core.Tasks;
using Octopus.Core.Threading;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ExecutionTargets;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch
{
    public class RequiredToolInstaller
    {
        readonly ITaskContext taskContext;
        readonly IProcessWideMutex processWideMutex;
        readonly ILog log;
        readonly IExecutionTarget executionTarget;
        /// <summary>
        /// Keeps the caller's list reference as passed, read-only through this interface.
        /// </summary>
        readonly IReadOnlyList<CalamariPackageVersion> tools;

        public RequiredToolInstaller(IBundledPackageStore bundledPackageStore, ITaskContext taskContext, IProcessWideMutex processWideMutex, ILog log, IExecutionTarget executionTarget, IReadOnlyList<CalamariPackageVersion> tools)
        {
            this.taskContext = taskContext;
            this.processWideMutex = processWideMutex;
            this.log = log;
            this.executionTarget = executionTarget;
            this.tools = tools;
        }
    }
}
