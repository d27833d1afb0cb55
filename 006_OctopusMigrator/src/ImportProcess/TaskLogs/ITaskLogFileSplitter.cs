/*
 * Interface that parses one raw task log line into a TaskLogLine.
 */
namespace Octopus.Migrator.ImportProcess.TaskLogs
{
    public interface ITaskLogFileSplitter
    {
        TaskLogLine Split(string currentLine);
    }
}
