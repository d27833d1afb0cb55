/*
 * Runs a project import as a server task. The attribute registers the controller under
 * ImportProjects with ImportTaskArguments, and Execute hands the arguments, task log and
 * cancellation token straight to the importer.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks;

namespace CalvaDor.Orchestration.ServerTasks.ImportExport
{
    [TaskController("ImportProjects", typeof(ImportTaskArguments))]
    class ImportTaskController : ITaskController
    {
        private readonly ImportTaskArguments importTaskArguments;
        private readonly IImporter importer;
        private readonly ITaskLog taskLog;

        public ImportTaskController(ImportTaskArguments importTaskArguments, IImporter importer, ITaskLog taskLog)
        {
            this.importTaskArguments = importTaskArguments;
            this.importer = importer;
            this.taskLog = taskLog;
        }

        /// <summary>
        /// Completes when the importer does, and any exception from the import propagates to the
        /// caller.
        /// </summary>
        public async Task Execute(CancellationToken cancellationToken)
        {
            await importer.Import(importTaskArguments, taskLog, cancellationToken);
        }
    }
}
