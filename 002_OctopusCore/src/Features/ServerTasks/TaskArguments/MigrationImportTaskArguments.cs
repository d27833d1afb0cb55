/*
 * Wraps the migration import properties in a public field for a task.
 */
using Octopus.Core.Orchestration.ServerTasks;

namespace Octopus.Core.Features.ServerTasks.TaskArguments
{
    public class MigrationImportTaskArguments
    {
        public MigrationImportProperties MigrationImportProperties;
    }
}
