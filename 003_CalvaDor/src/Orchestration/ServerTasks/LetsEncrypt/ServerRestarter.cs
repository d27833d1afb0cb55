/*
 * Restarts the running server from inside a task. ScheduleRestart puts the node into drain mode
 * and blocks until other tasks finish. It then copies the embedded RestartServer.ps1 into the
 * task's script workspace and starts PowerShell on it without waiting, passing the server
 * executable path and the instance name. The returned response carries the workspace directory the
 * script runs in.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Migrations.Util;
using CalvaDor.Orchestration.Targets;
using Octopus.Shared;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Scripts;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.ServerTasks.LetsEncrypt
{
    /// <summary>
    /// Tells the caller which directory the restart script was copied to and launched from.
    /// </summary>
    public class ServerRestartResponse
    {
        public string WorkingDirectory { get; set; }
    }

    public class ServerRestarter : IServerRestarter
    {
        private readonly IScriptWorkspaceFactory scriptWorkspaceFactory;
        private readonly IApplicationInstanceSelector applicationInstanceSelector;
        private readonly INodeMaintenanceModeHelper nodeMaintenanceModeHelper;

        public ServerRestarter(IScriptWorkspaceFactory scriptWorkspaceFactory,
            IApplicationInstanceSelector applicationInstanceSelector,
            INodeMaintenanceModeHelper nodeMaintenanceModeHelper)
        {
            this.scriptWorkspaceFactory = scriptWorkspaceFactory;
            this.applicationInstanceSelector = applicationInstanceSelector;
            this.nodeMaintenanceModeHelper = nodeMaintenanceModeHelper;
        }

        public ServerRestartResponse ScheduleRestart(ITaskContext taskContext, ITaskLog taskLog, int serverProcessId)
        {
            taskLog.Info("Draining connections from this server");
            taskLog.Info("Entering maintenance mode to drain all web connections");
            nodeMaintenanceModeHelper.SetDrain(true);
            taskLog.Info("Waiting for other tasks to complete");
            // Wait() blocks the calling thread until the helper's task completes, and a fault or
            // cancellation surfaces as an AggregateException.
            nodeMaintenanceModeHelper.WaitForOtherTasksToFinish(taskContext, taskLog, taskContext.CancellationToken).Wait();

            taskLog.Info("Restarting server...");
            taskLog.Info("If the restart does not automatically occur within 10 minutes, please manually restart the server and the take the node out of maintenance mode (Configuration -> Nodes)");
            taskLog.Info("If the server does not start automatically, please log into the server machine and start the services");

            // The workspace is keyed by a ticket made from this task's id.
            var workspace = scriptWorkspaceFactory.GetWorkspace(ScriptTicketFactory.Create(taskContext.TaskId));
            CopyScriptToWorkingFolder(workspace);
            // The executable path is read from the process with the given id, so that process must
            // still be running and readable.
            var pathToServerExe = Process.GetProcessById(serverProcessId).MainModule.FileName;
            var selectedInstanceName = applicationInstanceSelector.Current.InstanceName;

            // The command dot-sources the script by a relative path, so the workspace must be both
            // the copy destination and the working directory. Because the call does not wait, this
            // method returns while the script is still running.
            SilentProcessRunner.ExecuteCommandWithoutWaiting(PowerShell.GetFullPowerShellPath(),
                        "-NonInteractive -NoProfile -NoLogo -ExecutionPolicy Unrestricted -Command \". .\\RestartServer.ps1 " +
                            "-pathToCalvaDorExe '" + EscapeSingleQuoted(pathToServerExe) + "' " +
                            "-instanceName '" + EscapeSingleQuoted(selectedInstanceName) + "'"
                            + "\"",
                        workspace.WorkingDirectory);

            return new ServerRestartResponse {WorkingDirectory = workspace.WorkingDirectory};
        }

        private static string EscapeSingleQuoted(string value)
        {
            // Doubles each single quote so the value stays intact inside PowerShell single quotes;
            // for example, a'b becomes a''b. A null value stays null and concatenates as empty.
            return value?.Replace("'", "''");
        }

        private void CopyScriptToWorkingFolder(IScriptWorkspace workspace)
        {
            // The resource name is built from this class's namespace, so moving the class to
            // another namespace makes the lookup fail with the exception below.
            var embeddedScriptName = GetType().Namespace + ".RestartServer.ps1";
            using (var scriptStream = GetType().Assembly.GetManifestResourceStream(embeddedScriptName))
            {
                if (scriptStream == null) throw new InvalidOperationException("Unable to find an embedded resource called '" + embeddedScriptName + "'");

                using (var script = File.OpenWrite(Path.Combine(workspace.WorkingDirectory, "RestartServer.ps1")))
                {
                    scriptStream.CopyTo(script);
                }
            }
        }
    }
}
