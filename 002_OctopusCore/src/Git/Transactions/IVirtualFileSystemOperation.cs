/*
 * Read-write virtual file system layered on IReadOnlyFileSystem. Its operation form tracks pending
 * edits: GetChanges returns modified paths with their data plus removed paths, HasChanges reports
 * whether any exist, and Complete marks the operation complete.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Git.Repositories;

namespace Octopus.Core.Git.Transactions
{
    // ReSharper disable once InconsistentNaming
    public interface IReadWriteVirtualFileSystem : IReadOnlyFileSystem
    {
        Task WriteFile(string name, string content, CancellationToken cancellationToken);
        Task DeleteFile(string name, CancellationToken cancellationToken);
    }

    // ReSharper disable once InconsistentNaming
    public interface IVirtualFileSystemOperation : IReadWriteVirtualFileSystem
    {
        void Complete();
        bool HasChanges();
        (
            (string Path, string Data)[] modified,
            string[] removed
        ) GetChanges();
    }
}
