/*
 * Names script and data files as bare relative names. Both methods share one counter, so the first
 * script gets no number and a data file requested right after it becomes "DataFile2".
 */
using Octopus.Core.Resources;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.FileNamers
{
    public class CurrentDirectoryFileNamer : IFileNamer
    {
        private int fileSequenceNumber;

        public string GetScriptName(string actionName, ScriptSyntax syntax)
        {
            var sequenceNumberText = fileSequenceNumber == 0 ? "" : $"{fileSequenceNumber}.";
            fileSequenceNumber++;

            return "Script." + sequenceNumberText + syntax.GetExtension();
        }

        public string GetDataFileName(string fileName = null)
        {
            return fileName ?? "DataFile" + ++fileSequenceNumber;
        }
    }
}
