/*
 * Copies a package file from disk into a stream supplied by the caller and reports progress to the
 * task log for the given correlation id. The synchronous and asynchronous paths do the same work:
 * open the file read-only with shared read access, so other readers can open it too, and label
 * each progress update with the bare file name rather than the full path.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Packages.PackageConversion.Streams;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Targets.Common
{
    public class PackageReader(ITaskLogFactory taskLogFactory, IOctopusFileSystem fileSystem) : IPackageReader
    {
        public void CopyTo(Stream stream, string fullPath, CorrelationId correlationId)
        {
            var taskLog = taskLogFactory.Create(correlationId);

            var fileName = new FileInfo(fullPath).Name;
            var progressMessage = "Uploading: " + fileName;

            using (var inputStream = fileSystem.OpenFile(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                inputStream.CopyAndReportProgress(stream, p => taskLog.UpdateProgress(p, progressMessage));
            }
        }

        public async Task CopyToAsync(Stream stream, string fullPath, CorrelationId correlationId, CancellationToken cancellationToken)
        {
            var taskLog = taskLogFactory.Create(correlationId);

            var fileName = new FileInfo(fullPath).Name;
            var progressMessage = "Uploading: " + fileName;

            // await using disposes the file stream asynchronously once the copy finishes, throws
            // or is cancelled.
            await using var packageStream = fileSystem.OpenFile(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            await packageStream
                .CopyAndReportProgressAsync(stream, async (p, _) =>
                {
                    // The callback has nothing to await; awaiting a completed task only lets the
                    // lambda fit the asynchronous progress delegate before the synchronous log
                    // update.
                    await Task.CompletedTask;
                    taskLog.UpdateProgress(p, progressMessage);
                }, cancellationToken);
        }
    }
}
