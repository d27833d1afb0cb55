/*
 * Adapts a remote endpoint into an execution target: file uploads and script runs are wrapped in
 * tracing activities and forwarded to the endpoint, which this object disposes.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Octopus.Core.Extensions;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Tentacle.Client.Scripts.Models.Builders;
using Octopus.Tentacle.Contracts;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ExecutionTargets
{
    public class TentacleExecutionTarget(IRemoteEndpointFacade remoteEndpoint, Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilter.Factory scriptFilterFactory, ILogger logger, bool forceNoWaitStartTime = false) : IExecutionTarget, System.IDisposable
    {
        public async Task<UploadResult> UploadFile(string fileName, DataStream package, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity("TentacleExecutionTarget UploadFile", ActivityKind.Internal);
            activity?.AddTag("octopus.file.name", fileName);
            activity?.AddTag("octopus.file.size", package.Length);
            return await remoteEndpoint.UploadFile(fileName, package, taskLog, cancellationToken);
        }
        
        public async Task<ScriptResult> Execute(ExecuteScriptCommandBuilder commandBuilder, ScriptCollection bootstrapScripts, bool isRaw, ITaskLog taskLog, ScriptOutputActionHandler asyncServiceMessageParser, CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity("TentacleExecutionTarget.Execute", ActivityKind.Internal);
            // The scripts must be set before Build, since Build produces the command that is sent.
            commandBuilder.SetScript(bootstrapScripts);

            // Only shell builders are affected; for them, forceNoWaitStartTime passes null as the
            // wait duration.
            if (forceNoWaitStartTime && commandBuilder is ExecuteShellScriptCommandBuilder shellScriptCommandBuilder)
                shellScriptCommandBuilder.WithDurationStartScriptCanWaitForScriptToFinish(null);

            // isRaw is honoured only by Kubernetes builders; shell builders ignore it.
            if (isRaw && commandBuilder is ExecuteKubernetesScriptCommandBuilder kubernetesScriptCommandBuilder)
                kubernetesScriptCommandBuilder.IsRawScript();
            
            var scriptCommand = commandBuilder.Build();
            
            // Example: a 100-character body plus scripts of 50 and 30 characters records 180.
            activity?.SetTag("octopus.tasks.tentacle.total_scripts_size", scriptCommand.ScriptBody.Length + scriptCommand.Scripts.Sum(s => s.Value.Length));
            activity?.SetTag("octopus.tasks.tentacle.isolation_level", scriptCommand.IsolationConfiguration.IsolationLevel);
            activity?.SetTag("octopus.tasks.tentacle.total_files_size", scriptCommand.Files.Sum(f => f.Contents.Length));
            
            // A new filter per call binds this run's task log and service-message handler, with
            // Calamari data logged through Serilog.
            var scriptOutputFilter = scriptFilterFactory(taskLog, new SerilogCalamariDataLogger(logger), asyncServiceMessageParser);
            
            return await remoteEndpoint.ExecuteCommand(scriptCommand, taskLog, scriptOutputFilter, cancellationToken);
        }

        /// <summary>
        /// Disposing the target disposes the endpoint, so the endpoint must not outlive it in other
        /// users.
        /// </summary>
        public void Dispose()
        {
            remoteEndpoint.Dispose();
        }
    }
}
