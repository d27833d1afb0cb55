/*
 * Builds the string key under which GitChangeTracker stores a document: its id, the stored type
 * name and, for Git ids, the path with Git ref. The whole key is uppercased, so ids differing only
 * in case give the same key.
 */
using System;
using Octopus.Core.Model.Git;
using Octopus.Core.Model.ServerTasks;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.ChangeTracking.Git
{
    public class EntityCompositeIdProvider : IEntityCompositeIdProvider
    {
        public string Get<TDocument, TKey>(TKey id) where TDocument : class, IId<TKey>
        {
            // For example, id 'Projects-1' of a type named A.B.Project without a Git id gives
            // 'PROJECTS-1/A.B.PROJECT'.
            return (TryGetPathWithGitRef(id, out var pathWithGitRef)
                ? $"{GetId(id)}/{StoredType<TDocument>()}/{pathWithGitRef}"
                : $"{GetId(id)}/{StoredType<TDocument>()}")
                .ToUpperInvariant();
        }

        private static TKey GetId<TKey>(TKey id)
        {
            if (id == null)
                throw new ArgumentNullException(nameof(id), "A document must have an identifier before it can be tracked.");

            return id;
        }

        private static bool TryGetPathWithGitRef<TKey>(TKey id, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IPathWithGitRef? pathWithGitRef)
        {
            if (id is IGitId gitId)
            {
                pathWithGitRef = gitId.ToPathWithGitRef();
                return true;
            }

            pathWithGitRef = null;
            return false;
        }

        private string StoredType<TDocument>()
        {
            var x = typeof(TDocument);
            // Every ServerTask subtype is stored under the ServerTask type name, so one id gives
            // the same key whichever subtype is requested.
            if (x.IsAssignableTo(typeof(ServerTask)))
                return typeof(ServerTask).FullName!;

            return x.FullName!;
        }
    }
}
