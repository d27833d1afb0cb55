/*
 * Immutable pair of a target log file name and one entry line; TaskLogFileWriter switches files by
 * FileName and writes Entry as one line.
 */
using Octopus.Core.Model.Logging;
using Octopus.Core.Model;
using Octopus.Shared.Util;

namespace Octopus.Migrator.ImportProcess.TaskLogs
{
    public class TaskLogLine
    {
        public TaskLogLine(string fileName, string entry)
        {
            FileName = fileName;
            Entry = entry;
        }
        
        public string FileName { get;  }
        
        public string Entry { get; }
        
        public override string ToString()
        {
            return "{TaskLogLine F: " + FileName + " E:'" + Entry + "'}";
        }
    }
}
