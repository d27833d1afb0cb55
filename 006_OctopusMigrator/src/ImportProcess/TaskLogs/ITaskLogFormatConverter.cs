/*
 * Interface that maps one TaskLogLine to another TaskLogLine.
 */
namespace Octopus.Migrator.ImportProcess.TaskLogs
{
    public interface ITaskLogFormatConverter
    {
        TaskLogLine Process(TaskLogLine input);
    }
}
