/*
 * Maps attachment keys to files under a single root directory and reads, writes or deletes them
 * through an IOctopusFileSystem. Every member turns the key into a path with GetPath first, so the
 * root fixed at construction decides where each key lives.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Shared.Util;

namespace Octopus.Core.Model.Artifacts
{
    public class AttachmentStore : IAttachmentStore
    {
        readonly IOctopusFileSystem fileSystem;

        public string RootDirectoryPath { get; }

        public AttachmentStore(IOctopusFileSystem fileSystem, IOctopusPaths paths)
        {
            this.fileSystem = fileSystem;
            RootDirectoryPath = paths.ArtifactsDirectory;
            // Only this constructor creates the root directory; the string-path constructor leaves
            // it as given.
            fileSystem.EnsureDirectoryExists(RootDirectoryPath);
        }

        public AttachmentStore(IOctopusFileSystem fileSystem, string artifactsDirectory)
        {
            this.fileSystem = fileSystem;
            RootDirectoryPath = artifactsDirectory;
        }

        public bool Exists(string attachmentKey)
        {
            var path = GetPath(attachmentKey);
            return fileSystem.FileExists(path);
        }

        public Stream Get(string attachmentKey)
        {
            var path = GetPath(attachmentKey);
            // A missing file gives null rather than an exception, so callers must check the
            // result.
            if (!fileSystem.FileExists(path))
                return null;
            // The caller owns the returned stream and must dispose it.
            return fileSystem.OpenFile(path, FileAccess.Read, FileShare.Read);
        }

        public ReplaceStatus Put(string attachmentKey, Stream body)
        {
            return fileSystem.Replace(GetPath(attachmentKey), body);
        }
        
        public async Task<ReplaceStatus> PutAsync(string attachmentKey, Stream body, CancellationToken cancellationToken)
        {
            return await fileSystem.ReplaceAsync(GetPath(attachmentKey), body, cancellationToken);
        }
        
        public async Task ActOnFileDirectly(string attachmentKey, Func<string, CancellationToken, Task> action, CancellationToken cancellationToken)
        {
            var path = GetPath(attachmentKey);
            await action(path, cancellationToken);
        }

        public TResult QueryFileDirectly<TResult>(string attachmentKey, Func<string, TResult> action)
        {
            var path = GetPath(attachmentKey);
            return action(path);
        }

        public void Delete(string attachmentKey)
        {
            // Both delete methods pass the same DeletionOptions value, so the sync and async paths
            // act alike.
            fileSystem.DeleteFile(GetPath(attachmentKey), DeletionOptions.TryThreeTimesIgnoreFailure);
        }

        public async Task DeleteAsync(string attachmentKey, CancellationToken cancellationToken)
        {
            await fileSystem.DeleteFileAsync(GetPath(attachmentKey), cancellationToken, DeletionOptions.TryThreeTimesIgnoreFailure);
        }

        string GetPath(string attachmentKey)
        {
            // For example, root /data/artifacts and key a/b.txt give /data/artifacts/a/b.txt, but
            // a rooted key makes Path.Combine drop the root.
            return Path.Combine(RootDirectoryPath, attachmentKey);
        }
    }
}
