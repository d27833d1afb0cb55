/*
 * Puts offline drop file names under a "Scripts" folder with Path.Combine, removing invalid file
 * name characters from the file part only.
 */
using System.IO;
using Octopus.Core.Resources;
using Octopus.Shared.Util;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.FileNamers
{
    public class OfflineDropFileNamer : IFileNamer
    {
        private const string ScriptsFolderName = "Scripts";
        private int fileSequenceNumber;

        public string GetScriptName(string actionName, ScriptSyntax syntax)
        {
            var sequenceNumberText = fileSequenceNumber == 0 ? "" : $"{fileSequenceNumber}.";
            fileSequenceNumber++;

            // Script and data names share one counter. For action "Deploy", the first call gives
            // "Deploy." plus the extension and the next gives "Deploy.1." plus the extension.
            return Path.Combine(ScriptsFolderName, (actionName + "." + sequenceNumberText + syntax.GetExtension()).RemoveInvalidFileNameChars());
        }

        public string GetDataFileName(string fileName = null)
        {
            return Path.Combine(ScriptsFolderName, (fileName ?? "DataFile" + ++fileSequenceNumber).RemoveInvalidFileNameChars());
        }
    }
}
