/*
 * Gives ArgoCD image-update code read and commit access to a Git repository through a file system
 * object. Reads list every file path and keep those that have a supported application file
 * extension and lie under the target's path. Their text is then loaded concurrently and returned
 * keyed by path. Commits first write each changed file into that same file system, then take its
 * state as a change set with a generated message. That change set is committed to a given branch
 * on top of the commit held by this instance. Subclasses supply TryCommitChanges and can build it
 * on CommitChangesToBranch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Kubernetes.ArgoCD.Models;
using Octopus.Core.Git;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Git.Transactions;
using Octopus.Core.Model.Git;
using Octopus.Core.Persistence.Git;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Git
{
    public abstract class ArgoCDGitOpsRepositoryBase : IArgoCDGitOpsRepository
    {
        private readonly ArgoCDImageUpdateTarget target;
        private readonly VirtualFileSystemOperation fileSystem;
        protected readonly ICommitMessageGenerator commitMessageGenerator;
        /// <summary>
        /// The commit that every change set made through this instance is committed against; it is
        /// passed unchanged to CommitChangeSets.
        /// </summary>
        private readonly CalvaDor.MessageContracts.Git.GitCommit commitToEdit;
        protected readonly IGitRepository gitRepository;

        public abstract Task<bool> TryCommitChanges(ImageUpdateChanges changes, GitCommitMessage commitMessage, ITaskLog taskLog, CancellationToken ct);

        protected ArgoCDGitOpsRepositoryBase(ArgoCDImageUpdateTarget target,
                                             IGitRepository gitRepository,
                                             CalvaDor.MessageContracts.Git.GitCommit commitToEdit,
                                             VirtualFileSystemOperation fileSystem,
                                             ICommitMessageGenerator commitMessageGenerator)
        {
            this.target = target;
            this.fileSystem = fileSystem;
            this.commitToEdit = commitToEdit;
            this.commitMessageGenerator = commitMessageGenerator;
            this.gitRepository = gitRepository;
        }

        public async Task<Dictionary<string, string>> ReadYamlFiles(ITaskLog taskLog, CancellationToken ct)
        {
            // All file reads are started before any is awaited and are gathered with Task.WhenAll.
            // ToDictionary then keys the results by path, so a path repeated in the listing would
            // make it throw.
            return (
                       await Task.WhenAll((await fileSystem.ListAllFilePaths(ct))
                                          .Files
                                          .Where(s => ArgoCDConstants.SupportedAppFileExtensions.Any(s.EndsWith))
                                          .Where(s => s.StartsWith(target.Path))
                                          .Select(async file =>
                                                  {
                                                      var content = await ReadFileContents(file, ct);
                                                      return new
                                                             {
                                                                 File = file,
                                                                 Contents = content
                                                             };
                                                  })))
                   .ToDictionary(item => item.File, item => item.Contents);
        }

        public async Task<bool> FileExists(string filePath, CancellationToken cancellationToken) => await fileSystem.FileExists(filePath, cancellationToken);

        public async Task<string> ReadFileContents(string filePath, CancellationToken ct) => await fileSystem.GetFileText(filePath, ct);

        /// <summary>
        /// The commit text is built from the caller's message and the updated image references.
        /// Returns the Value of the CommitChangeSets result, or null when that result is null.
        /// </summary>
        protected async Task<string> CommitChangesToBranch(ImageUpdateChanges changes, CalvaDor.MessageContracts.Git.GitBranch gitBranch, GitCommitMessage commitMessage, CancellationToken ct)
        {
            var commitString = commitMessageGenerator.GenerateForImageUpdates(commitMessage, changes.UpdatedImageReferences);
            
            // Convert file contents to a GitChangeSet
            var changeSet = await GenerateChangeSet(changes.UpdatedFiles, commitString, ct);

            // Commit the changes to the repo
            return (await gitRepository.CommitChangeSets(commitToEdit, gitBranch, new[] {changeSet}, ct))?.Value;
        }


        /// <summary>
        /// Files are written one at a time, in dictionary enumeration order, and each write is
        /// awaited before the next starts.
        /// </summary>
        private async Task<GitChangeSet> GenerateChangeSet(Dictionary<string, string> changedFiles, string commitMessage, CancellationToken ct)
        {
            //Apply the changes to the repo locally
            foreach (var changedFile in changedFiles)
                await fileSystem.WriteFile(changedFile.Key, changedFile.Value, ct);

            // The change set is taken only after every write has completed, so it carries all
            // updated files together with the commit message.
            return fileSystem.ToGitChangeSet(commitMessage);

        }
    }
}
