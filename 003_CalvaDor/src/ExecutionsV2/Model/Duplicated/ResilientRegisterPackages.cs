/*
 * Supplies the resilient pipeline's package-acquisition service. Its working path is
 * RegisterPackageUse, which does not contact any machine. Instead it builds a CalamariExecution
 * describing the legacy Calamari RegisterPackageUse command and stores it in the CalamariExecution
 * property. The constructor fixes the process execution, step execution, worker and server-task
 * correlation ID used in that execution. Each call overwrites the stored execution, so a caller
 * has to read the property after one call and before the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Extensibility.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire.PackageRetention;
using CalvaDor.Orchestration.Targets.Common;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;
using Octopus.Versioning;
using Octopus.Core.Packages;

namespace CalvaDor.ExecutionsV2.Model.Duplicated
{
    public class ResilientRegisterPackages : IPackageAcquisitionService
    {
        /// <summary>
        /// Together with stepExecutionId, this identifies the execution that every created
        /// CalamariExecution belongs to.
        /// </summary>
        readonly ProcessExecutionId processExecutionId;
        readonly StepExecutionId stepExecutionId;
        /// <summary>
        /// Passed to CalamariExecution.Create as the worker that the registration command is
        /// described against.
        /// </summary>
        readonly ExecutionsWorker worker;

        public ResilientRegisterPackages(
            CorrelationId serverTaskCorrelationId,
            ExecutionsWorker worker,
            StepExecutionId stepExecutionId,
            ProcessExecutionId processExecutionId)
        {
            this.processExecutionId = processExecutionId;
            this.stepExecutionId = stepExecutionId;
            this.worker = worker;
            this.serverTaskCorrelationId = serverTaskCorrelationId;
        }

        /// <summary>
        /// Declared after the constructor but assigned inside it. It is handed to
        /// CalamariExecution.Create directly after the worker.
        /// </summary>
        readonly CorrelationId serverTaskCorrelationId;
        /// <summary>
        /// We need to create a calamari execution so we can send the event, so we quickly
        /// make it's accessible here
        /// </summary>
        public CalamariExecution CalamariExecution { get; private set; }

        /// <summary>
        /// Completes synchronously: the method only packs its arguments into a new
        /// CalamariExecution, and cancellationToken is never read.
        /// </summary>
        public async Task RegisterPackageUse(
            string packageId,
            IVersion version,
            string packagePath,
            ServerTaskId serverTaskId,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // The raw server task ID string becomes the taskId argument.
            var serverTaskIdString = serverTaskId.Value;

            // machineExecutionId and actionExecutionId are null, so the execution carries only
            // process and step execution IDs. The version appears twice: its ToString form as
            // packageVersion and its Format's ToString as packageVersionFormat. For example, a
            // version printing as 1.2.3 gives packageVersion "1.2.3". No deployment tools, no
            // platform constraint, no script files and empty variables are used. Isolation is
            // NoIsolation with PackageRetentionRunner's isolation name. taskLog must also be an
            // ILog, since it is cast to read its CorrelationId; any other ITaskLog throws
            // InvalidCastException.
            CalamariExecution = CalamariExecution.Create(processExecutionId,
                stepExecutionId,
                machineExecutionId:null,
                actionExecutionId: null,
                worker,
                serverTaskCorrelationId,
                new CalamariExecutionParameters(
                    CalamariFlavours.CalamariLegacy,
                    KnownCalamariCommands.RegisterPackageUse,
                    new List<DeploymentToolId>(),
                    new CalamariNoPlatformConstraint(),
                    new List<ArgumentV2>
                    {
                        new("packageId", packageId),
                        new("packageVersion", version.ToString()),
                        new("packageVersionFormat", version.Format.ToString()),
                        new("packagePath", packagePath),
                        new("taskId", serverTaskIdString)
                    },
                    Array.Empty<ScriptFileWithContent>(),
                    targetManifest:new TargetManifest(new(), null), //See PackageDownloadExecutionMapper also.
                    variables: new (),
                    PackageRetentionRunner.PackageRetentionIsolationName,
                    processExecutionIdOverride:null,
                    scriptIsolationLevel:ScriptIsolationLevel.NoIsolation,
                    null),
                logCorrelationId: ((ILog)taskLog).CorrelationId.ToCorrelationId());
        }

        public Task<FindPackageActionResult> FindPackage(
            string packageId,
            IVersion version,
            string packageHash,
            PackageSearchOptions packageSearchOptions,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            throw new NotImplementedException("FindPackage is not yet supported for the resilient pipeline.");
        }

        public Task<DownloadedPackageActionResult> DownloadPackage(
            string packageId,
            IVersion version,
            IFeed feed,
            ITaskLog taskLog,
            CancellationToken cancellationToken,
            PackageCachePolicy packageCachePolicy)
        {
            throw new NotImplementedException("DownloadPackage is not yet supported for the resilient pipeline.");
        }

        public Task<PackageDeltaActionResult> ApplyDelta(
            StoredPackage nearestLocalPackage,
            Stream packageDeltaFile,
            string fullPathOnRemoteMachine,
            string deltaFileName,
            string newFileName,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            throw new NotImplementedException("ApplyDelta is not yet supported for the resilient pipeline.");
        }

        public void WithVariables(IEnumerable<VariableDeclaration> variablesForAddition)
        {
            throw new NotImplementedException("WithVariables is not yet supported for the resilient pipeline.");
        }

        public Task<UploadResult> Upload(string fileName, DataStream data, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("Upload is not yet supported for the resilient pipeline.");
        }
    }
}
