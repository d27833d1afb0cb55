/*
 * Wraps the migration partial export properties in a public field for a task.
 */
using Octopus.Core.Orchestration.ServerTasks;

namespace Octopus.Core.Features.ServerTasks.TaskArguments
{
    public class MigrationPartialExportTaskArguments
    {
        public MigrationPartialExportProperties MigrationPartialExportProperties;
    }
}
