/*
 * Runs a StartScriptCommand in a temporary local workspace. It sets the isolation level, writes
 * the bootstrap script and the command's files into the workspace, and runs the script under the
 * task's cancellation token. Output goes through a LocalScriptLog into a ScriptOutputFilter, and
 * that filter is returned with the exit code.
 */
using Octopus.Shared.Scripts;
using Octopus.Shared.Tasks;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Azure
{
    public class LocalScriptRunner : ILocalScriptRunner
    {
        readonly IScriptWorkspaceFactory workspaceFactory;
        readonly ITaskContext taskContext;

        public LocalScriptRunner(IScriptWorkspaceFactory workspaceFactory, ITaskContext taskContext)
        {
            this.workspaceFactory = workspaceFactory;
            this.taskContext = taskContext;
        }

        public ScriptResult Run(Shared.Contracts.StartScriptCommand command)
        {
            // The same filter instance backs the log and the returned result, so whatever the
            // running script writes ends up in ScriptResult.
            var output = new ScriptOutputFilter();
            var log = new LocalScriptLog(output);

            var ticket = Shared.Contracts.ScriptTicket.Create();
            var workspace = workspaceFactory.GetWorkspace(ticket);
            try
            {
                workspace.IsolationLevel = command.Isolation;
                workspace.BootstrapScript(command.ScriptBody);

                // Each file is saved at a path resolved inside the workspace, before the script
                // runs, so the script can find its inputs on start.
                foreach (var file in command.Files)
                    file.Contents.Receiver().SaveTo(workspace.ResolvePath(file.Name));

                var shell = new RunningScript(workspace, log, taskContext.CancellationToken);
                shell.Execute();

                return new ScriptResult(shell.ExitCode, output);
            }
            finally
            {
                // The workspace is deleted on every exit path, including when bootstrapping,
                // saving a file or running the script throws.
                workspace.Delete();
            }
        }
    }
}
