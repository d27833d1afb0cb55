/*
 * Removes upload files left behind by old project import tasks. CleanTasksOlderThan runs inside a
 * unit of work and finds ImportProjects and ExportProjects tasks past the cutoff. A task is past
 * it if it completed before the cutoff, or if it never completed and was queued before it. Each
 * found task goes to TryRemovingUploadFile. That method deletes a file only for imports whose
 * source was an upload.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.MasterKey;
using Octopus.ImportExport.Import;
using Octopus.Shared.Util;
using Octopus.Time;

namespace CalvaDor.ScheduledJobs.Jobs.ImportExport
{
    public class ExportImportTaskCleaner : IExportImportTaskCleaner
    {
        readonly IClock clock;
        readonly UploadedFilePathProvider paths;
        readonly IOctopusFileSystem fileSystem;
        readonly JsonSerializer serializer;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public ExportImportTaskCleaner(IClock clock, UploadedFilePathProvider paths, IOctopusFileSystem fileSystem, IMasterKeyEncryption masterKeyEncryption, IRelationalStorageSerializerSettingsInitializer serializerInitializer, IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.clock = clock;
            this.paths = paths;
            this.fileSystem = fileSystem;
            this.unitOfWorkExecutor = unitOfWorkExecutor;

            // The serializer is built once, from settings that the storage initializer fills using
            // master key encryption, and it is reused to read import task arguments.
            var settings = new JsonSerializerSettings();
            serializerInitializer.Initialize(settings, masterKeyEncryption);
            serializer = JsonSerializer.Create(settings);
        }

        public async Task CleanTasksOlderThan(TimeSpan interval, CancellationToken cancellationToken)
        {
            await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, IDocumentStore<ServerTask, string>>(async (queryExecutor, serverTaskDocumentStore, ct) =>
                {
                    // With a 30-day interval, a task that completed 31 days ago matches and one
                    // that completed 29 days ago does not. An unfinished task matches only if it
                    // was queued more than 30 days ago.
                    var cutoffDate = clock.GetUtcTime().Subtract(interval);
                    string[] taskNames = ["ImportProjects", "ExportProjects"];
                    // A null CompletedTime makes the first comparison false, so the second clause
                    // is what catches unfinished tasks by their queue time.
                    var oldTasks = await serverTaskDocumentStore.Query()
                        .Where(t => taskNames.Contains(t.Name))
                        .Where(t => (t.CompletedTime < cutoffDate) || (t.CompletedTime == null && t.QueueTime < cutoffDate))
                        .ToListAsync(ct);

                    // Export tasks are loaded too, but TryRemovingUploadFile returns at once for
                    // them.
                    foreach (var task in oldTasks)
                    {
                        TryRemovingUploadFile(task);
                    }
                },
                cancellationToken,
                "CleanTasksOlderThan");
        }

        void TryRemovingUploadFile(ServerTask task)
        {
            if (task.Name != "ImportProjects")
            {
                return;
            }

            var arguments = task.GetArguments<ImportTaskArguments>(serializer);
            // Imports from any source other than an upload have nothing deleted.
            if (arguments.ImportSource is not ProjectImportFromUploadSource source)
            {
                return;
            }

            // The path is the upload directory of the task's space combined with the uploaded file
            // id, deleted with the TryThreeTimesIgnoreFailure option.
            fileSystem.DeleteFile(Path.Combine(paths.UploadedProjectImportFileDirectory(task.SpaceId), source.UploadedFileId), DeletionOptions.TryThreeTimesIgnoreFailure);
        }
    }
}
