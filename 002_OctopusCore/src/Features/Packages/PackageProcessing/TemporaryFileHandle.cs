/*
 * Owns one temporary package file: callers read it through OpenFile and dispose the handle to
 * delete it.
 */
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Packages.PackageProcessing
{
    public class TemporaryFileHandle : IDisposable
    {
        readonly IOctopusFileSystem fileSystem;

        public TemporaryFileHandle(string path, IOctopusFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
            Path = path;
        }

        public string Path { get; }

        /// <summary>
        /// Removes the file's whole parent directory, not just the file. For example, for
        /// base/pkgpush-ab12cd34/app.nupkg it deletes base/pkgpush-ab12cd34 and everything in it. A
        /// path with no directory part deletes only the file.
        /// </summary>
        public void Dispose()
        {
            var directory = System.IO.Path.GetDirectoryName(Path);
            if (string.IsNullOrEmpty(directory))
            {
                fileSystem.DeleteFile(Path, DeletionOptions.TryThreeTimesIgnoreFailure);
                return;
            }

            fileSystem.DeleteDirectory(directory, DeletionOptions.TryThreeTimesIgnoreFailure);
        }

        public Stream OpenFile(FileAccess fileAccess = FileAccess.Read, FileShare fileShare = FileShare.Read)
        {
            return fileSystem.OpenFile(Path, fileAccess, fileShare);
        }

        /// <summary>
        /// Autofac fills this delegate by matching the path argument by name and resolving the file
        /// system from the container.
        /// </summary>
        public delegate TemporaryFileHandle Factory(string path);
    }
}
