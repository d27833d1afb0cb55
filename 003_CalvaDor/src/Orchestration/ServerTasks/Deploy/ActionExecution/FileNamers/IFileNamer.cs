/*
 * Makes names for scripts, from an action name and script syntax, and for data files.
 */
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.FileNamers
{
    public interface IFileNamer
    {
        string GetScriptName(string actionName, ScriptSyntax syntax);
        /// <summary>
        /// fileName defaults to null, so a name can be asked for without giving one.
        /// </summary>
        string GetDataFileName(string fileName = null);
    }
}
