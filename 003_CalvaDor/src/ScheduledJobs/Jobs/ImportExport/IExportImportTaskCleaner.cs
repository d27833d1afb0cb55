/*
 * Contract that removes export and import tasks older than the given interval.
 */
using System.Threading.Tasks;

namespace CalvaDor.ScheduledJobs.Jobs.ImportExport;

public interface IExportImportTaskCleaner
{
    Task CleanTasksOlderThan(TimeSpan interval, CancellationToken cancellationToken);
}
